/*
 * Pairs an alert ID with a host ID as two numbered members.
 */
namespace Seldevel.Alerts
{
    using Remoting;

    [Contract(1)]
    public interface ISessionAlertConfig
    {
        [Member(1)]
        int AlertID { get; set; }

        [Member(2)]
        int HostID { get; set; }
    }
}
