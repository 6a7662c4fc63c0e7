/*
 * Event data for a client-side alert action. It holds the alert, host, session and action
 * identity, the action type and the serialized action, flags for whether the condition state
 * passed or changed, and the trace event arguments.
 */
using Remoting;
using Seldevel.Model;

namespace Seldevel.Alerts
{
    [ConstructClass(ConstructType.Shared)]
    public class ClientAlertActionFiredArgs : IClientAlertActionEventArgs
    {
        public int AlertID { get; set; }

        public string AlertName { get; set; }

        public int HostID { get; set; }

        public string SessionID { get; set; }

        public int AlertActionID { get; set; }

        public string AlertActionType { get; set; }

        public string SerializedAlertAction { get; set; }

        public bool ConditionStatePassed { get; set; }

        public bool ConditionStateChanged { get; set; }

        public ITraceEventArgs TraceEventArgs { get; set; }
    }
}
