namespace Seldevel.Controller
{
    using System;
    using Remoting;

    [Contract(1)]
    public interface ITraceIntervalChangedArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        TimeSpan Interval { get; set; }
    }
}
