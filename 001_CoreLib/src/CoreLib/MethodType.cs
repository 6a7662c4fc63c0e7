/*
 * Exception with a fixed looked-up message that wraps an inner exception.
 */
using System;

namespace CoreLib
{
    public class MethodType : Exception
    {
        public MethodType(Exception innerException) : base(StreamEventArgs.HideDevice(39939), innerException)
        {
        }
    }
}
