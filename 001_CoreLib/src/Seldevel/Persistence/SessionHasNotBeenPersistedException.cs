/*
 * Exception whose message names the given operation, or uses a default resource text when
 * operation is null.
 */
using System;
using CoreLib;

namespace Seldevel.Persistence
{
  public class SessionHasNotBeenPersistedException : Exception
  {
    public SessionHasNotBeenPersistedException(string operation = null)
        : base(string.Format(StreamEventArgs.HideDevice(34370), operation ?? StreamEventArgs.HideDevice(34528)))
    {

    }
  }
}
