/*
 * Exception type whose constructor sets an empty message.
 */
using System;

namespace Seldevel.ExceptionManagement
{
    public class EmptySupportException : Exception
    {
        public EmptySupportException() : base(string.Empty)
        {
        }
    }
}
