/*
 * Keeps latencies keyed by hop number in sorted order, sized from a RouteHosts route, with NaN
 * marking hops not yet measured. CreateEmpty builds a fresh table for a route, MatchRoute fits an
 * existing table to a route that grew or shrank, SetLatency records a value, and both text methods
 * format values through DialogHelper.HideProcess.
 */
namespace CoreLib
{
    using System.Collections.Generic;
    using System.Text;

    using Utils;

    using Seldevel.Model;

    public class DirectoryManager : SortedList<ushort, float>
    {
        public DirectoryManager()
            : base()
        {
        }

        private DirectoryManager(IDictionary<ushort, float> latencies)
            : base(latencies)
        {
        }

        public static DirectoryManager CreateEmpty(RouteHosts routeHosts)
        {
            // One key per hop from 1 to LastHopNumber, so a route of length 3 gives keys 1, 2 and
            // 3, each holding NaN.
            ushort num = routeHosts.LastHopNumber;
            ushort[] hops = new ushort[num];
            float[] hostLatencies = new float[num];

            for (int i = 0; i < num; i++)
            {
                hops[i] = (ushort)(i + 1);
                hostLatencies[i] = float.NaN;
            }

            IDictionary<ushort, float> sorted = new KeySortedList.GroupingQueue<ushort, float>(hops, hostLatencies);
            return new DirectoryManager(sorted);
        }

        public void SetLatency(ushort hop, float latency)
        {
            this[hop] = latency;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (float val in this.Values)
            {
                sb.AppendFormat(", {0:N2}ms", DialogHelper.HideProcess(val, 2, StreamEventArgs.HideDevice(1744), LineQueue.keywordsInitialized));
            }
            // Drops the leading separator; an empty list yields an empty string since there is
            // no separator to remove.
            return sb.Length == 0 ? string.Empty : sb.ToString().Remove(0, 2);
        }

        public string GetLatencyText(ushort hop)
        {
            // The SortedList indexer throws for a missing key, so an absent hop returns null here.
            if (!this.ContainsKey(hop))
            {
                return null;
            }

            return DialogHelper.HideProcess(this[hop], 2, StreamEventArgs.HideDevice(1744), LineQueue.keywordsInitialized);
        }

        public void MatchRoute(RouteHosts routeHosts)
        {
            ushort num = routeHosts.LastHopNumber;

            // Runs backwards so a removal does not shift the indexes still to be visited; with
            // LastHopNumber 3 and keys 1, 2 and 5, key 5 is removed and then hop 3 is added with
            // NaN.
            for (int i = this.Count - 1; i >= 0; i--)
            {
                ushort hop = this.Keys[i];

                if (hop > num)
                {
                    this.Remove(hop);
                }
            }

            for (ushort j = 1; j <= num; j++)
            {
                if (!this.ContainsKey(j))
                {
                    this.Add(j, float.NaN);
                }
            }
        }
    }
}
