/*
 * Log record for one alert action run, holding the alert, action, condition, session and host IDs,
 * the action type, a timestamp, the condition state and a description. It carries the Shared
 * ConstructClass attribute like the other remoted alert types.
 */
using Remoting;
using System;

namespace Seldevel.Alerts
{
    [ConstructClass(ConstructType.Shared)]
    public class AlertLogEntry : IAlertLogEntry
    {
        public int ID { get; set; }

        public int AlertID { get; set; }

        public int AlertActionID { get; set; }

        public string AlertActionType { get; set; }

        public int AlertConditionID { get; set; }

        public string SessionID { get; set; }

        public int HostID { get; set; }

        public DateTime Timestamp { get; set; }

        public ConditionTriggeredState ConditionState { get; set; }

        public string ActionDesc { get; set; }
    }
}
