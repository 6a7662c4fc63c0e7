/*
 * Exception without a message, thrown by TemplateInvoker.HideDevice when an expected nested
 * element is absent.
 */
using System;
using Seldevel.Model;

namespace CoreLib
{
    public class DatabaseSettings : Exception
    {
        public DatabaseSettings() { }
    }


}
