namespace Seldevel.Model
{
    using MagHubClient;
    using Remoting;

    [Contract(1)]
    public interface ISentinelConnectionInfo
    {
        [Member(1)]
        MagHubClientConnectionState ConnectionState { get; set; }

        [Member(2)]
        int OpenSentinelSessions { get; set; }

        [Member(3)]
        string LastConnectionErrorMessage { get; set; }
    }

    [Contract(1)]
    public interface IMagnetoConnectionInfo
    {
        [Member(1)]
        MagHubClientConnectionState ConnectionState { get; set; }

        [Member(2)]
        int OpenMagnetoSessions { get; set; }

        [Member(3)]
        string LastConnectionErrorMessage { get; set; }
    }
}
