namespace Seldevel.Model
{
    using System;
    using Remoting;

    [Contract(1)]
    public interface INextTraceStartedEventArgs
    {
        [Member(1)]
        DateTime TraceDatime { get; set; }

        [Member(2)]
        TimeSpan TraceInterval { get; set; }

        [Member(3)]
        string CollectorID { get; set; }
    }
}
