namespace Seldevel.Controller
{
    using Remoting;
    using Seldevel.Persistence;

    [Contract(1)]
    public interface ISessionPersistenceModeChangedEventArgs
    {
        [Member(1)]
        SessionPersistenceMode OldMode { get; set; }

        [Member(2)]
        SessionPersistenceMode NewMode { get; set; }
    }

    [Contract(1)]
    public interface ISessionDynamicDnsModeChangedEventArgs
    {
        [Member(1)]
        DynamicDnsMode OldMode { get; set; }

        [Member(2)]
        DynamicDnsMode NewMode { get; set; }
    }
}
