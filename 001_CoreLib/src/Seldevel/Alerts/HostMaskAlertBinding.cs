/*
 * Binds an IP mask and a port to an alert, under the binding's own ID.
 */
using Utils;

namespace Seldevel.Alerts
{
    public class HostMaskAlertBinding
    {
        public int ID { get; set; }

        public int AlertID { get; set; }

        public IpMask IPMask { get; set; }

        public int Port { get; set; }
    }
}
