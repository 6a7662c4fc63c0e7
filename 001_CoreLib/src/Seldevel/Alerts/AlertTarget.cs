/*
 * Names one alert target by its session ID and host ID.
 */
namespace Seldevel.Alerts
{
    public class AlertTarget
    {
        public string SessionID { get; set; }

        public int HostID { get; set; }
    }
}
