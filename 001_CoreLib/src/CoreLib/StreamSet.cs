using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// One summary row: a traced host of a collector and the stream list that shows its stats.
    /// </summary>
    public class StreamSet
    {
        public IHost kr;
        /// <summary>
        /// Whether the host is the collector's target host (the row's end point).
        /// </summary>
        public bool kt;
        private readonly ICollector collector;
        private readonly StreamList currentData;

        public StreamSet(IHost host, ICollector collector, bool isTargetHost, string configName, CollectorStatus status, string sentinelName)
        {
            this.collector = collector;
            kr = host;
            kt = isTargetHost;
            currentData = new StreamList(0) { Collector = collector, ConfigName = configName, CollectorStatus = status, SentinelName = sentinelName };
            currentData.HideDevice(0, isTargetHost, host);
        }

        public ICollector Collector
        {
            get { return collector; }
        }
        public string CollectorID
        {
            get { return collector.CollectorID; }
        }
        public string SessionID
        {
            get { return collector.SessionID; }
        }
        public string UniqueID
        {
            get { return CollectorID + "/" + kr.HostID; }
        }
        public StreamList CurrentData
        {
            get { return currentData; }
        }
    }
}
