/*
 * One alert log record that links alert, action, condition, session and host IDs with a timestamp,
 * the condition's triggered state and an action description, as ten numbered members.
 */
namespace Seldevel.Alerts
{
    using Remoting;
    using System;

    [Contract(1)]
    public interface IAlertLogEntry
    {
        [Member(1)]
        int ID { get; set; }

        [Member(2)]
        int AlertID { get; set; }

        [Member(3)]
        int AlertActionID { get; set; }

        [Member(4)]
        string AlertActionType { get; set; }

        [Member(5)]
        int AlertConditionID { get; set; }

        [Member(6)]
        string SessionID { get; set; }

        [Member(7)]
        int HostID { get; set; }

        [Member(8)]
        DateTime Timestamp { get; set; }

        /// <summary>
        /// Stored as a ConditionTriggeredState, for example 3 (FailChanged) for a condition that
        /// started failing.
        /// </summary>
        [Member(9)]
        ConditionTriggeredState ConditionState { get; set; }

        [Member(10)]
        string ActionDesc { get; set; }
    }
}
