namespace Seldevel.Model
{
    using System.Collections.Generic;
    using Remoting;

    [Contract(1)]
    public interface ISummaryDetails
    {
        [Member(1)]
        bool IsAllTargets { get; set; }

        [Member(2)]
        string UniqueID { get; set; }

        [Member(3)]
        string Name { get; set; }

        [Member(4)]
        int DbID { get; set; }

        [Member(5)]
        string ConfigurationID { get; set; }

        [Member(6)]
        List<ISummaryItem> Hosts { get; set; }
    }

    [Contract(1)]
    public interface ISummaryItem
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        int HostID { get; set; }
    }

    [Contract(1)]
    public interface ISummaryChangedEventArgs
    {
        [Member(1)]
        SummaryChangeType ChangeType { get; set; }

        [Member(2)]
        string CollectorID { get; set; }

        [Member(3)]
        int HostID { get; set; }
    }

    public enum SummaryChangeType
    {
        HostIPChanged,
        HostUpdated,
        HostRemoved
    }
}
