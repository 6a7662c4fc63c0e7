/*
 * Holds the per-hop results of one trace in Results, indexed by hop. Each slot is an address and
 * response time, or null until that hop answers. The constructor sizes the array to firstTtl and
 * marks the target hop and target probe result as unknown with the sentinels UInt16.MaxValue and
 * NaN. Properties derive the last responding hop, whether MaxTtl was reached and whether the trace
 * is complete from these values. GrowResults and ResizeResults reallocate the array and keep the
 * existing entries. FindHostsWithAddress maps matching hop results to hosts in TraceRoute.Hosts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;

namespace CoreLib
{
    public class Registry
    {
        /// <summary>
        /// Static and writable, so changing it affects ReachedMaxTtl for every instance.
        /// </summary>
        public static int MaxTtl = 63;

        public Registry(OutlineSerializer target, ImageInfo info, ushort firstTtl, bool useFileParameters)
        {
            Results = new HopResult[firstTtl];
            Trace = target;
            // HasTargetProbeResult and HasTargetPositioningHop test for these sentinel values.
            TargetProbeResult = Single.NaN;
            MatchingRoute = info;
            TargetPositioningHop = UInt16.MaxValue;
            DoingRouteDiscovery = useFileParameters;
        }

        public ushort LastRespondingHop
        {
            get
            {
                // Scans downward from the value PageProvider.HideDevice returns for Results minus
                // one. While TargetPositioningHop is still MaxValue, the hop limit lets every
                // index pass. It returns 0 both when hop 0 qualifies and when no hop does.
                for (int hop = (int)PageProvider.HideDevice(Results) - 1; hop >= 0; hop--)
                {
                    if (Results[hop] != null
                        && !DialogHelper.EnableEditor(Results[hop].ResponseTime)
                        && hop <= TargetPositioningHop)
                    {
                        return (ushort)hop;
                    }
                }
                return 0;
            }
        }

        public bool PacketsWereRefused { get; set; }

        public bool ReachedMaxTtl
        {
            // With MaxTtl 63, the check is true when the value is 64.
            get { return (int)PageProvider.HideDevice(Results) == MaxTtl + 1; }
        }

        public bool IsComplete
        {
            get
            {
                // When both target values are known, only hops below the target hop must be
                // filled; for example, a target hop of 5 checks slots 0 to 4 and ignores later
                // slots. Otherwise every slot must be non-null.
                if (HasTargetPositioningHop && HasTargetProbeResult)
                {
                    for (int hop = 0; hop < TargetPositioningHop; hop++)
                    {
                        if (Results[hop] == null)
                            return false;
                    }
                    return true;
                }
                return Results.All(result => result != null);
            }
        }

        public int CountResponsesFrom(IPAddress address)
        {
            // Null slots are skipped; one address can be counted at several hops.
            return Results.Count(result => result != null && result.Address.Equals(address));
        }

        public bool CreatedNewRoute { get; set; }

        public bool HasTargetPositioningHop
        {
            get { return TargetPositioningHop != UInt16.MaxValue; }
        }

        public bool HasTargetProbeResult
        {
            get { return !float.IsNaN(TargetProbeResult); }
        }

        public HopResult[] Results { get; private set; }

        public DirectoryManager HostLatencies
        {
            get { return Trace.HostLatencies; }
        }

        public ushort TargetPositioningHop { get; set; }

        public float TargetProbeResult { get; set; }

        public bool ReportedFinalDestination { get; set; }

        public ImageInfo TraceRoute
        {
            get { return Trace.HideDevice; }
        }

        public ImageInfo MatchingRoute { get; set; }

        public OutlineSerializer Trace { get; private set; }

        public bool AddedToEntities { get; set; }

        public bool DoingRouteDiscovery { get; private set; }

        public void GrowResults(int count)
        {
            HopResult[] results = Results;
            // Goes through a local because a property can't be passed by ref; Array.Resize copies
            // the old entries and leaves the new slots null.
            Array.Resize(ref results, (int)PageProvider.HideDevice(Results) + count);
            Results = results;
        }

        public void ResizeResults(int lastHop)
        {
            HopResult[] results = Results;
            // lastHop + 1 keeps index lastHop valid; for example, lastHop 7 gives length 8.
            // Shrinking discards results past that hop.
            Array.Resize(ref results, lastHop + 1);
            Results = results;
        }

        public void SyncHostLatencies()
        {
            HostLatencies.MatchRoute(TraceRoute.Hosts);
        }

        public List<ActionTable> FindHostsWithAddress(IPAddress address)
        {
            List<ActionTable> hosts = new List<ActionTable>();
            // Starts at hop 1, so slot 0 is never matched; a hop is added only when Hosts has a
            // host at that hop.
            for (ushort hop = 1; hop < (int)PageProvider.HideDevice(Results); hop++)
            {
                if (Results[hop] != null
                    && Results[hop].Address.Equals(address)
                    && TraceRoute.Hosts.HasHostAtHop(hop))
                {
                    hosts.Add(TraceRoute.Hosts[hop]);
                }
            }
            return hosts;
        }

        public class HopResult
        {
            public IPAddress Address;
            public float ResponseTime;
        }
    }
}
