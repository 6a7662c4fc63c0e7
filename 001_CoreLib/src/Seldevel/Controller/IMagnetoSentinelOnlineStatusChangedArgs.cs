/*
 * Identifies a sentinel by its unique string ID and carries its IsOnline flag.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IMagnetoSentinelOnlineStatusChangedArgs
    {
        [Member(1)]
        string SentinelUniqueID { get; set; }

        [Member(2)]
        bool IsOnline { get; set; }
    }
}
