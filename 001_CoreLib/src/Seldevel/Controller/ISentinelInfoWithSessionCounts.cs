/*
 * Pairs a ClientSentinelInfo with two session counts, one for all sessions and one for associated
 * sessions, as numbered members.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface ISentinelInfoWithSessionCounts
    {
        [Member(1)]
        int AllSessions { get; set; }

        [Member(2)]
        int AssociatedSessions { get; set; }

        [Member(3)]
        ClientSentinelInfo Info { get; set; }
    }
}
