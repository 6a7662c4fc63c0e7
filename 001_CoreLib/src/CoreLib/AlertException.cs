/*
 * Declares an exception type for alerts that adds no state of its own; its constructors hand the
 * message and inner exception straight to Exception.
 */
using System;
using System.Resources;
using Seldevel.Alerts;
using ScreenResources = Seldevel.Resources.Strings;

namespace CoreLib
{
    public class AlertException : Exception
    {
        public AlertException() { }

        public AlertException(string message) : base(message) { }

        public AlertException(string message, Exception innerException) : base(message, innerException) { }
    }
}
