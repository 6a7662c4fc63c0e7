using System;

namespace Seldevel.Persistence
{
  /// <summary>
  /// Thrown when a persistence call comes before persistence is set up.
  /// </summary>
  public class PersistenceNotInitializedException : Exception
  {
    public PersistenceNotInitializedException(string message)
        : base(message)
    {
    }
  }
}
