/*
 * Holds the per-hop state of a route: the linked host, its IP in three forms, a display name,
 * timing bounds and a stats object. Name, status and alert properties read through Stats.StatDefs
 * indexers when Stats is set and fall back to local fields otherwise; their setters write both.
 * Each update method stores new values and returns whether anything shown differed, so callers can
 * react only to changes. Float values are compared through CompareFloats with a tolerance rather
 * than exactly. Changing the host to a different HostID, or calling JoinBookmark, clears the
 * responded flag, times and stats.
 */
using Utils;
using Seldevel.Controller;
using Seldevel.Model;
using System;
using System.Numerics;

namespace CoreLib
{
    /// <summary>
    /// A Route Host stub is a placeholder for a Route Host in a Route, it maintains the stats
    /// shown for the host in the route window.
    /// </summary>
    public class StreamList
    {
        private IHost host;
        private int hop;
        private IRouteHostStat stats;
        /// <summary>
        /// Backing fields for ConfigName, SentinelName, CollectorStatus and HasAlert; they are read
        /// only while Stats is null but are always written, so a value set before stats arrive is
        /// kept here.
        /// </summary>
        private CollectorStatus collectorStatus;
        private bool hasAlert;
        private ICollector collector;
        private System.Net.IPAddress ip;
        private BigInteger ipInt;
        private string ipString;
        private string name;
        private float routeMaxLatency;
        private bool zeroSamplesInSet;
        private bool hasTimegraph;
        private bool hasResponded;
        private bool isEndPoint;
        private DateTime startTime;
        private DateTime endTime;
        private string configName = string.Empty;
        private string sentinelName = string.Empty;
        /// <summary>
        /// This pair is replaced by ExtractEditor, which reports whether either one moved beyond
        /// the tolerance.
        /// </summary>
        public DeviceStack oa;
        public DeviceStack ob;


        /// <summary>
        /// Creates a stub for a hop position.
        /// </summary>
        /// <param name="hop">Hop position of the host.</param>
        public StreamList(int hop)
        {
            Hop = hop;

            // Assigning through the IP property also fills IPInt and IPString, so all three agree
            // from construction on.
            IP = System.Net.IPAddress.None;
            Name = "";

            // NaN marks that no route maximum has been given yet.
            RouteMaxLatency = float.NaN;
            HasResponded = false;
        }

        public IHost Host
        {
            get { return host; }
            set { host = value; }
        }

        public int Hop
        {
            get { return hop; }
            set { hop = value; }
        }

        public IRouteHostStat Stats
        {
            get { return stats; }
            private set { stats = value; }
        }

        public string ConfigName
        {
            // Reads the StatDefs indexer keyed by Stats, passing the local field as the second
            // argument; the null-conditional falls back to the field when Stats is null.
            get { return Stats?.StatDefs.ConfigName[Stats, configName] ?? configName; }
            set
            {
                configName = value;
                if (Stats != null)
                    Stats.StatDefs.ConfigName[Stats, null] = value;
            }
        }

        public string SentinelName
        {
            get { return Stats?.StatDefs.SentinelName[Stats, sentinelName] ?? sentinelName; }
            set
            {
                sentinelName = value;
                if (Stats != null)
                    Stats.StatDefs.SentinelName[Stats, null] = value;
            }
        }

        public CollectorStatus CollectorStatus
        {
            // Unlike the name properties, the getter passes Uninitialized rather than the field as
            // the second argument, so collectorStatus is used only when Stats is null.
            get { return Stats?.StatDefs.CollectorStatus[Stats, CollectorStatus.Uninitialized] ?? collectorStatus; }
            set
            {
                collectorStatus = value;
                if (Stats != null)
                    Stats.StatDefs.CollectorStatus[Stats, CollectorStatus.Uninitialized] = value;
            }
        }

        public bool HasAlert
        {
            get { return Stats?.StatDefs.HasAlert[Stats, hasAlert] ?? hasAlert; }
            set
            {
                hasAlert = value;
                if (Stats != null)
                    Stats.StatDefs.HasAlert[Stats, false] = value;
            }
        }

        public float LastLatency
        {
            // Latency statistics read NaN without stats, while the packet counts below read 0.
            get { return Stats?.StatDefs.LastLatency[Stats, 0] ?? float.NaN; }
        }

        public float Average
        {
            get { return Stats?.StatDefs.Average[Stats, 0] ?? float.NaN; }
        }

        public float Minimum
        {
            get { return Stats?.StatDefs.Minimum[Stats, 0] ?? float.NaN; }
        }

        public float Maximum
        {
            get { return Stats?.StatDefs.Maximum[Stats, 0] ?? float.NaN; }
        }

        public float Jitter
        {
            get { return Stats?.StatDefs.Jitter[Stats, 0] ?? float.NaN; }
        }

        public int TotalPacketCount
        {
            get { return Stats?.StatDefs.TotalPacketCount[Stats, 0] ?? 0; }
        }

        public int LostPacketCount
        {
            get { return Stats?.StatDefs.LostPacketCount[Stats, 0] ?? 0; }
        }

        public int GoodPacketCount
        {
            // Example: 10 total and 2 lost give 8; with no stats both counts are 0, giving 0.
            get { return TotalPacketCount - LostPacketCount; }
        }

        public ICollector Collector {
            get { return collector; }
            set { collector = value; }
        }

        public System.Net.IPAddress IP
        {
            get { return ip; }
            set
            {
                ip = value;
                // Every IP assignment recomputes both derived forms, and their private setters
                // keep them from being set apart from ip.
                IPInt = IpAddressExtension.ToBigInteger(ip);
                IPString = IpAddressExtension.ToStringSafe(ip);
            }
        }

        public BigInteger IPInt
        {
            get { return ipInt; }
            private set { ipInt = value; }
        }

        public string IPString
        {
            get { return ipString; }
            private set { ipString = value; }
        }

        public string Name
        {
            get { return name; }
            private set { name = value; }
        }

        public float RouteMaxLatency
        {
            get { return routeMaxLatency; }
            private set { routeMaxLatency = value; }
        }

        public bool ZeroSamplesInSet
        {
            get { return zeroSamplesInSet; }
            private set { zeroSamplesInSet = value; }
        }

        public bool HasTimegraph
        {
            get { return hasTimegraph; }
            set { hasTimegraph = value; }
        }

        /// <summary>
        /// Whether the target has responded to the trace request.
        /// </summary>
        public bool HasResponded
        {
            get { return hasResponded; }
            private set { hasResponded = value; }
        }

        public bool IsEndPoint
        {
            get { return isEndPoint; }
            private set { isEndPoint = value; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            private set { startTime = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            private set { endTime = value; }
        }

        #region Methods

        /// <summary>
        /// The percentage of packets that were lost
        /// </summary>
        public float PacketLoss
        {
            get
            {
                // Guards the division; with no stats the total is 0, so loss reads 0. Example: 3
                // lost of 12 gives 25.
                if (TotalPacketCount <= 0)
                    return 0;
                
                return ((float)LostPacketCount / (float)TotalPacketCount) * 100;
            }
        }

        public bool ShouldDrawPacketLoss
        {
            // Needs a loss above zero and a Host whose IsEmpty returns false.
            get { return PacketLoss > 0 && !Host.IsEmpty(); }
        }

        #region Editing

        /// <summary>
        /// Edits the Hop number.
        /// </summary>
        /// <param name="hop">Hop position of the host.</param>
        /// <param name="isEndPoint">Whether the host is the end point in the trace.</param>
        /// <param name="host">The host that this host should link to.</param>
        public bool HideDevice(int hop, bool isEndPoint, IHost host)
        {
            // True when either host is null or the HostIDs differ, meaning the stored stats belong
            // to another host.
            bool versionOverride = Host == null || host == null || Host.HostID != host.HostID;

            string name = host == null ? 
                "" : host.PreferredName;

            bool changed = false;
            // Compares the old values with the new ones before they are overwritten; IP is
            // compared only when the new host is non-null, and Host by reference.
            if (IsEndPoint != isEndPoint || Hop != hop || host != null && !Equals(IP, host.IPAddress) || Name != name || Host != host)
            {
                changed = true;
            }
            IsEndPoint = isEndPoint;
            Hop = hop;
            // A null host resets IP to None, which also resets IPInt and IPString through the
            // setter.
            IP = host != null ? host.IPAddress : System.Net.IPAddress.None;
            Name = name;

            Host = host;

            // On a host identity change this clears the responded flag, the times and the stats.
            if (versionOverride)
                JoinBookmark();
            return changed;
        }

        /// <summary>
        /// Clear every stat on the host.
        /// </summary>
        public void JoinBookmark()
        {
            // After this, the next LoadPackage reports a change through the !HasResponded term.
            HasResponded = false;
            OrderStub(DateTime.MinValue, DateTime.MinValue);
            Stats?.ClearStats();
        }

        /// <summary>
        /// Orders two values: null sorts before non-null, differing types always give -1, strings
        /// compare ordinally, and anything else is unboxed as float for CompareFloats.
        /// </summary>
        private int CompareValues(object first, object second) {
            if (first == null && second == null)
                return 0;
            if (first == null)
                return -1;
            if (second == null)
                return 1;

            var firstType = first.GetType();
            var secondType = second.GetType();

            if (firstType != secondType)
                return -1;
            if (first as string != null)
                return string.CompareOrdinal((string) first, (string) second);
            return CompareFloats((float) first, (float) second);
        }

        private int CompareFloats(float first, float second)
        {
            // Near-equal floats, within the DialogTree.GraphMaxTimeThresholdFactor tolerance, count as equal, so tiny
            // jitter in values does not trigger a change.
            if (DialogHelper.HideDevice(first, second, DialogTree.GraphMaxTimeThresholdFactor))
                return 0;

            // Returns only -1, 0 or 1, and callers test only for nonzero.
            if (first > second)
                return 1;
            return -1;
        }

        #endregion Editing

        #region Misc

        /// <summary>
        /// Copies all stats from a stat to the host stub.
        /// </summary>
        /// <param name="stat"></param>
        public bool LoadPackage(IRouteHostStat stat)
        {
            // !HasResponded comes first, so after a reset the later terms, which read Stats, are
            // skipped. Packet totals compare exactly, floats with tolerance, and the config name
            // with the invariant culture; sentinel name, alert and lost count are not compared.
            bool changed =
                !HasResponded ||
                Stats.StatDefs.TotalPacketCount[Stats, 0] - stat.StatDefs.TotalPacketCount[stat, 0] != 0 ||
                CompareFloats(Stats.StatDefs.Jitter[Stats, 0], stat.StatDefs.Jitter[stat, 0]) != 0 ||
                CompareFloats(Stats.StatDefs.LastLatency[Stats, 0], stat.StatDefs.LastLatency[stat, 0]) != 0 ||
                CompareFloats(Stats.StatDefs.Average[Stats, 0], stat.StatDefs.Average[stat, 0]) != 0 ||
                CompareFloats(Stats.StatDefs.Minimum[Stats, 0], stat.StatDefs.Minimum[stat, 0]) != 0 ||
                CompareFloats(Stats.StatDefs.Maximum[Stats, 0], stat.StatDefs.Maximum[stat, 0]) != 0 ||
                string.Compare(Stats.StatDefs.ConfigName[Stats, null], stat.StatDefs.ConfigName[stat, null], StringComparison.InvariantCulture) != 0 ||
                Stats.StatDefs.CollectorStatus[Stats, CollectorStatus.Uninitialized].CompareTo(stat.StatDefs.CollectorStatus[stat, CollectorStatus.Uninitialized]) != 0;
            HasResponded = true;
            // The stat's range bounds become this stub's start and end times.
            OrderStub(stat.RangeStart, stat.RangeEnd);

            // The stored stats come from stat.LoadPackage() passed through
            // MemoryEditor.HideDevice, not from the passed stat object itself.
            Stats = MemoryEditor.HideDevice(stat.LoadPackage());

            return changed;
        }

        public bool ExtractEditor(DeviceStack first, DeviceStack second) {
            // Each old value is checked against its replacement with the same tolerance factor,
            // and a difference in either one counts as a change.
            bool changed = !DeviceStack.HideDevice(oa, first, DialogTree.GraphMaxTimeThresholdFactor) || !DeviceStack.HideDevice(ob, second, DialogTree.GraphMaxTimeThresholdFactor);
            oa = first;
            ob = second;
            return changed;
        }

        public bool OrderXmlFile(float routeMaxLatency)
        {
            // The new maximum is stored even when it is within tolerance of the old one; only the
            // return value reflects the tolerance.
            bool changed = CompareFloats(routeMaxLatency, RouteMaxLatency) != 0;
            RouteMaxLatency = routeMaxLatency;
            return changed;
        }

        public bool HideProcess(bool zeroSamplesInSet)
        {
            // Plain flags compare exactly and are written only when they differ; CopyPage below
            // follows the same pattern.
            if (ZeroSamplesInSet == zeroSamplesInSet)
                return false;
            ZeroSamplesInSet = zeroSamplesInSet;
            return true;
        }

        public bool CopyPage(bool hasTimegraph)
        {
            if (HasTimegraph == hasTimegraph)
                return false;
            HasTimegraph = hasTimegraph;
            return true;
        }

        public bool HideDevice(string aliasName, string hostName)
        {
            // Writes go into the shared Host object, and Name is then recomputed from its
            // PreferredName; only a change in that name is reported.
            Host.AliasName = aliasName;
            Host.HostName = hostName;
            string name = Host.PreferredName;
            if (Name != name)
            {
                Name = name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets both bounds together; JoinBookmark passes DateTime.MinValue for each to mark them
        /// empty.
        /// </summary>
        public void OrderStub(DateTime start, DateTime end) {
            StartTime = start;
            EndTime = end;
        }

        #endregion

        #endregion
    }
}
