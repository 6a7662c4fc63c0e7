/*
 * Pairs a collector ID with a session ID; IPingServer.GetCollectorSessionData returns an array of
 * these.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface ICollectorSessionData
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        string SessionID { get; set; }
    }
}
