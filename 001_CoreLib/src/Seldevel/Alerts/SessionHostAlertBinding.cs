/*
 * Binds an alert to a host within a session, under the binding's own ID. It has an empty
 * constructor for property setting and one that sets all four values.
 */
using Seldevel.Controller;

namespace Seldevel.Alerts
{
    public class SessionHostAlertBinding
    {
        public SessionHostAlertBinding() { }

        /// <summary>
        /// Arguments go in the order binding ID, alert ID, session ID, host ID, and each is stored
        /// unchanged.
        /// </summary>
        public SessionHostAlertBinding(int id, int alertID, string sessionID, int hostID)
        {
            ID = id;
            AlertID = alertID;
            SessionID = sessionID;
            HostID = hostID;
        }

        public int ID { get; set; }

        public int AlertID { get; set; }

        public string SessionID { get; set; }

        public int HostID { get; set; }
    }
}
