/*
 * Exception for a session already in use, with the usual constructors: empty, message, and message
 * with inner exception.
 */
using System;

namespace Seldevel.Persistence
{
  public class SessionAlreadyInUseException : Exception
  {
    public SessionAlreadyInUseException()
    {
    }

    public SessionAlreadyInUseException(string message)
        : base(message)
    {
    }

    public SessionAlreadyInUseException(string message, Exception inner)
        : base(message, inner)
    {
    }
  }
}
