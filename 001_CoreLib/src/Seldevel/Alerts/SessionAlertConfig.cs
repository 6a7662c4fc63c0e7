/*
 * Remoted pair of an alert ID and a host ID, marked with the Shared ConstructClass attribute.
 */
using Remoting;

namespace Seldevel.Alerts
{
    [ConstructClass(ConstructType.Shared)]
    public class SessionAlertConfig : ISessionAlertConfig
    {
        public SessionAlertConfig() { }

        public int AlertID { get; set; }

        public int HostID { get; set; }
    }
}
