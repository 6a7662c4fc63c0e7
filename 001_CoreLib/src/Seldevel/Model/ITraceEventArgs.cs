namespace Seldevel.Model
{
    using System;
    using Remoting;

    [Contract(1)]
    public interface ITraceEventArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        int HostID { get; set; }

        [Member(3)]
        int HopNumber { get; set; }

        [Member(4)]
        TimeSpan TraceInterval { get; set; }

        [Member(5)]
        bool TraceComplete { get; set; }

        [Member(6)]
        float Latency { get; set; }

        [Member(7)]
        DateTime TraceDate { get; set; }

        [Member(8)]
        long TraceNumber { get; set; }

        [Member(9)]
        int[] RouteHosts { get; set; }
    }
}
