namespace CoreLib
{
    using Seldevel.Controller;

    // Notification of a change in the persistence model
    public delegate void TreeNodeTable(ISessionPersistenceModeChangedEventArgs args);
}
