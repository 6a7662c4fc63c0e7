/*
 * Plain settable pair describing one persistence update: the session, by id, and the kind of
 * update.
 */
using Remoting;

namespace Seldevel.Persistence
{
  [ConstructClass(ConstructType.Property)]
  public class SessionPersistenceUpdateArgs : ISessionPersistenceUpdateArgs
  {
    public SessionPersistenceUpdateArgs()
    {
    }
    public string SessionID
    {
      get;
      set;
    }

    public SessionPersistenceUpdateType UpdateType
    {
      get;
      set;
    }
  }
}
