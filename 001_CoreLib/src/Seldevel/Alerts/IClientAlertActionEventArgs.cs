namespace Seldevel.Alerts
{
    using Remoting;
    using Seldevel.Model;

    /// <summary>
    /// The numbered members are serialized; member 10 nests a whole trace event contract.
    /// </summary>
    [Contract(1)]
    public interface IClientAlertActionEventArgs
    {
        [Member(1)]
        int AlertID { get; set; }

        [Member(2)]
        string AlertName { get; set; }

        [Member(3)]
        int HostID { get; set; }

        [Member(4)]
        string SessionID { get; set; }

        [Member(5)]
        int AlertActionID { get; set; }

        [Member(6)]
        string AlertActionType { get; set; }

        [Member(7)]
        string SerializedAlertAction { get; set; }

        // The operator for "failing", expressed in positive terms.
        [Member(8)]
        bool ConditionStatePassed { get; set; }

        // If they ran for the first time or if the "passing" status changed (e.g. passing -> failing or failing -> passing)
        [Member(9)]
        bool ConditionStateChanged { get; set; }

        // The hop host IP alert data
        [Member(10)]
        ITraceEventArgs TraceEventArgs { get; set; }
    }
}
