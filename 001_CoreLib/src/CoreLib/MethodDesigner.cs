/*
 * Exception carrying a message and, optionally, the SocketException that caused it as its inner
 * exception.
 */
using System;
using System.Net.Sockets;

namespace CoreLib
{
    public class MethodDesigner : Exception
    {
        public MethodDesigner(string message)
            : base(message)
        {

        }
        public MethodDesigner(string message, SocketException innerException)
            : base(message, innerException)
        {

        }
    }
}
