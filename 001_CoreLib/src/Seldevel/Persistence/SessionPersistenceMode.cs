namespace Seldevel.Persistence
{
    /// <summary>
    /// Stored as an integer in the session table; AdHoc is the column default 0.
    /// </summary>
    public enum SessionPersistenceMode
    {
        AdHoc,
        Persist,
        PersistLocally,
        Local,
        Magneto
    }

    public enum SessionPersistenceUpdateType
    {
        NewSessionPersisted,
        SessionDeleted
    }

    public enum SessionState
    {
        Unknown,
        Active,
        Pause,
        StopAdHocPersist,
        PersistentTerminated
    }
}
