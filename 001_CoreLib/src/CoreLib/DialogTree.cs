/*
 * Keeps an ordered list of per-hop StreamList rows for a route to a target host, refreshes them
 * from an ICollector, and reports changed rows through the JoinBookmark event. Callers queue work
 * with QueueHostUpdate or QueueFullRefresh into a concurrent dictionary and signal an
 * AutoResetEvent. A long-running worker started by StartWorker waits for that signal, then
 * ProcessUpdates drains the queue, fetches stats for the current focus window and hands them to
 * ApplyStats. Under a lock, ApplyStats resizes the rows to the route, merges the per-host stats,
 * and has OrderStub recompute route-wide aggregates and each row's neighbour latencies.
 * ExtractEditor must supply the collector before any update has an effect, and ExportText renders
 * the rows as aligned text.
 */
namespace CoreLib
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Seldevel.Controller;
    using Seldevel.Model;
    using Seldevel.Settings;

    public class DialogTree
    {
        /// <summary>
        /// The provider's WorkingSetSource supplies the focus time range for every stats query. The
        /// settings' StatDefs are sent to the collector and attached to the returned stats.
        /// </summary>
        public DialogTree(ProcessProvider processProvider, AssemblySettings colDefs)
        {
            simulationData = processProvider;
            ColDefs = colDefs;
        }

        public static float GraphMaxTimeThresholdFactor = 0.005f;

        public ProcessTree GraphTemporals
        {
            get
            {
                return simulationData.WorkingSetSource;
            }
        }

        public TimeSpan StatUpdateDebounceWait
        {
            get
            {
                return statUpdateDebounceWait;
            }
            set
            {
                statUpdateDebounceWait = value;
            }
        }

        /// <summary>
        /// Pause the worker takes before each wait for a signal, so that queued updates can pile up
        /// and be handled in one pass. A value of zero or less turns the pause off.
        /// </summary>
        private TimeSpan statUpdateDebounceWait = TimeSpan.FromMilliseconds(50d);

        public AssemblySettings ColDefs { get; private set; }

        /// <summary>
        /// Token for synchronous NavigateTreeNode calls. Only CancelWorker cancels it and it is
        /// never recreated, so after that call synchronous refreshes fetch stats but never apply
        /// them.
        /// </summary>
        private CancellationTokenSource finalizeProgram = new CancellationTokenSource();
        /// <summary>
        /// Token source for the current worker, created by StartWorker and cleared by StopWorker.
        /// RunWorker holds its own reference, so clearing the field does not affect a running loop.
        /// </summary>
        private CancellationTokenSource workerCancellation;
        /// <summary>
        /// Pending updates keyed by host ID, where the key -1 marks a full refresh. A later entry
        /// for the same host overwrites the earlier one, so only the newest stat date and route are
        /// kept.
        /// </summary>
        private ConcurrentDictionary<int, MenuItemLayout> updatedHosts = new ConcurrentDictionary<int, MenuItemLayout>(2, 200);
        private ProcessProvider simulationData;
        /// <summary>
        /// One row per hop in route order, so index i holds hop i + 1. Rows are added and removed
        /// only inside ApplyStats, which holds statisticsLockObject.
        /// </summary>
        private List<StreamList> summaries = new List<StreamList>();
        private object statisticsLockObject = new object();
        private ICollector collector;

        /// <summary>
        /// True while a worker has been started and not yet stopped. It guards StartWorker against
        /// starting a second loop.
        /// </summary>
        private bool isFinished;
        /// <summary>
        /// True when every row has zero packets, as recomputed by OrderStub. Its value is sent with
        /// each JoinBookmark notification.
        /// </summary>
        private bool zeroSamplesInSet;
        /// <summary>
        /// Starts at 1.0 until the first OrderStub call. After that it is the largest row Maximum,
        /// or 0 when no row has a positive maximum.
        /// </summary>
        private float maxRouteLatency = 1.0f;

        /// <summary>
        /// Starts signalled, so a new worker runs one pass at once. Each Set wakes a single
        /// WaitOne, and several Sets made before a wait count as one wake-up.
        /// </summary>
        private AutoResetEvent autoResetEvent = new AutoResetEvent(true);

        /// <summary>
        /// Both callbacks are invoked directly by OrderStub, DeployConfig, ExtractMethod,
        /// ExportText and FinalDestinationReached, so they must be set before stats are applied or
        /// those members are used.
        /// </summary>
        public Func<IHost> GetTargetHost { get; set; }
        public Func<IHost, bool> HostHasTimegraph { get; set; }

        /// <summary>
        /// Starts the background worker once; further calls do nothing until StopWorker clears the
        /// finished flag.
        /// </summary>
        public void StartWorker()
        {
            if (!this.isFinished)
            {
                this.isFinished = true;
                this.workerCancellation = new CancellationTokenSource();
                // The task is not awaited. ReduceGroup reads workerCancellation when the task
                // begins and passes it to RunWorker.
                Task startTask = Task.Factory.StartNew(this.ReduceGroup, TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Cancels the running worker and clears the finished flag so StartWorker can start a
        /// new one.
        /// </summary>
        public void StopWorker()
        {
            this.isFinished = false;
            this.workerCancellation?.Cancel();
            this.workerCancellation = null;
            // Wakes a worker blocked in WaitOne so that it sees the cancellation and leaves its
            // loop.
            this.autoResetEvent.Set();
        }

        /// <summary>
        /// Stores the collector used for host lookups and stats queries. While it is null,
        /// ProcessUpdates returns at once and the worker skips every pass.
        /// </summary>
        public void ExtractEditor(ICollector collector)
        {
            this.collector = collector;
        }

        /// <summary>
        /// Raised with the row count, the changed rows keyed by zero-based index, the route maximum
        /// latency and the zero-sample flag. Every caller raises it after releasing the lock.
        /// </summary>
        public event DockingPaneFactory JoinBookmark;

        /// <summary>
        /// Raised by ReduceFunction with a row's host and its one-based hop number.
        /// </summary>
        public event GroupDictionary HideDevice;

        public DisplaySettings DisplaySettings => simulationData.DisplaySettings;

        public int RowCount
        {
            get
            {
                return this.summaries.Count;
            }
        }

        public float MaxRouteLatency
        {
            get
            {
                return maxRouteLatency;
            }
        }

        public bool ZeroSamplesInSet
        {
            get
            {
                return zeroSamplesInSet;
            }
        }

        public bool FinalDestinationReached
        {
            get
            {
                // Compares the last row's host with the callback's result by reference, because
                // both are typed as the IHost interface.
                return this.RowCount > 0 && this.summaries.Last().Host == this.GetTargetHost();
            }
        }

        public List<StreamList> GetRows()
        {
            // Returns the live list rather than a copy, so changes the caller makes alter the rows
            // directly.
            return this.summaries;
        }

        /// <summary>
        /// Builds a header block of label and value pairs, a blank line, and then a comma-separated
        /// table. Every table column except the last is padded on the left to its widest cell.
        /// </summary>
        public string ExportText()
        {
            var lines = new List<string>();
            var names = new List<List<string>>
            {
                new List<string> { "Target Host", this.GetTargetHost().PreferredName },
                new List<string> { "Target IP", this.GetTargetHost().IPAddress.ToString() },
                new List<string>
                {
                    "Time Range",
                    this.GraphTemporals.FocusLeftTime.ToLocalTime().ToString(StreamEventArgs.HideDevice(1730))
                        + StreamEventArgs.HideDevice(3782)
                        + this.GraphTemporals.FocusRightTime.ToLocalTime().ToString(StreamEventArgs.HideDevice(1730))
                },
            };

            // Takes the longest label as the width: "Target Host" is 11 characters, so "Target IP"
            // (9) gets two leading spaces and "Time Range" (10) gets one.
            int nameMaxLength = names.Max(n => n[0].Length);

            lines.AddRange(names.Select(n => n[0].PadLeft(nameMaxLength) + ": " + n[1]));
            lines.Add(string.Empty);

            var rows = new List<List<string>>
            {
                new List<string> { "Hop", "Packets", "% Drop", "Minimum", "Maximum", "Average", "Host" }
            };
            // Rows whose latency is NaN show a fixed placeholder instead of a number. Packet loss
            // goes through Math.Round, which rounds midpoints to the even whole number, so 2.5
            // becomes 2.
            rows.AddRange(this.GetRows().Select(s => new List<string>
            {
                s.Hop.ToString(),
                s.TotalPacketCount.ToString(),
                Math.Round(s.PacketLoss).ToString(),
                !float.IsNaN(s.Minimum) ? s.Minimum.ToString(StreamEventArgs.HideDevice(76294)) : StreamEventArgs.HideDevice(1751),
                !float.IsNaN(s.Maximum) ? s.Maximum.ToString(StreamEventArgs.HideDevice(76294)) : StreamEventArgs.HideDevice(1751),
                !float.IsNaN(s.Average) ? s.Average.ToString(StreamEventArgs.HideDevice(76294)) : StreamEventArgs.HideDevice(1751),
                string.Format(StreamEventArgs.HideDevice(76303), s.Host.PreferredName, Utils.IpAddressExtension.ToStringSafe(s.Host.IPAddress)),
            }));

            // Each column's width is its longest cell, header included. For example, the Hop
            // column with hops up to 12 is 3 wide, set by the header "Hop".
            IEnumerable<int> columnWidths = rows[0].Select((header, column) => rows.Max(r => r[column].Length));

            // The last (Host) column is left unpadded, and trailing spaces are trimmed from each
            // line.
            lines.AddRange(rows.Select(row => string.Join(", ", row.Select((cell, column) =>
                column >= row.Count - 1 ? cell : cell.PadLeft(columnWidths.ElementAt(column)))).TrimEnd()));

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Returns early when there are no stats, even if a new route is attached. Otherwise, under
        /// the lock, it resizes the rows to the route if one is given, merges each row's stat
        /// matched by host ID (first match wins) and recomputes the aggregates. The event fires
        /// after the lock is released, and only if some row changed.
        /// </summary>
        public void ApplyStats(IRouteHostStats stats)
        {
            if (stats.Stats == null || stats.Stats.Length == 0)
            {
                return;
            }

            Dictionary<int, StreamList> changedRows = new Dictionary<int, StreamList>();

            lock (this.statisticsLockObject)
            {
                if (stats.RouteHosts != null)
                {
                    this.DeployConfig(stats.RouteHosts, changedRows);
                }

                for (int i = 0; i < this.summaries.Count; ++i)
                {
                    var summary = this.summaries[i];
                    // Rows whose host ID has no matching stat are not touched by this loop.
                    var stat = stats.Stats.FirstOrDefault(s => summary.Host.HostID == s.HostID);
                    if (stat != null && summary.LoadPackage(stat))
                    {
                        changedRows[i] = summary;
                    }
                }

                this.OrderStub(changedRows);
            }

            if (this.JoinBookmark != null)
            {
                if (changedRows.Count > 0)
                {
                    this.JoinBookmark(this.RowCount, changedRows, this.maxRouteLatency, this.zeroSamplesInSet);
                }
            }
        }

        /// <summary>
        /// The first pass finds the largest Maximum across rows and whether no row has any packets.
        /// NaN never compares greater, so NaN maxima are skipped. The second pass gives each row
        /// its nearest usable neighbours, the new maximum, the zero-sample flag and its time-graph
        /// state, and records the row when any of these calls reports a change.
        /// </summary>
        void OrderStub(Dictionary<int, StreamList> changedRows)
        {
            var maxLatency = 0f;
            var zeroSamplesInSet = true;
            foreach (var s in this.summaries)
            {
                if (s.Maximum > maxLatency)
                {
                    maxLatency = s.Maximum;
                }

                if (s.TotalPacketCount > 0)
                {
                    zeroSamplesInSet = false;
                }
            }

            this.maxRouteLatency = maxLatency;
            this.zeroSamplesInSet = zeroSamplesInSet;

            for (int i = 0; i < this.RowCount; i++)
            {
                // Finds the nearest earlier row with a non-NaN average and at least one good
                // packet, together with its distance in hops. For example, for row 4 with row 3
                // empty and row 2 qualifying, the distance is 2. The result is null when no
                // earlier row qualifies.
                DeviceStack previousDistance = null;
                for (int j = i - 1; j >= 0; j--)
                {
                    if (!float.IsNaN(this.summaries[j].Average) && this.summaries[j].GoodPacketCount > 0)
                    {
                        previousDistance = new DeviceStack(i - j, this.summaries[j].Average);
                        break;
                    }
                }

                DeviceStack nextDistance = null;
                for (int j = i + 1; j < this.RowCount; j++)
                {
                    if (!float.IsNaN(this.summaries[j].Average) && this.summaries[j].GoodPacketCount > 0)
                    {
                        nextDistance = new DeviceStack(j - i, this.summaries[j].Average);
                        break;
                    }
                }

                // All four calls run even after one reports a change, so every part of the row's
                // state is updated. The flag only gathers their results.
                var stateChanged = false;
                if (this.summaries[i].ExtractEditor(previousDistance, nextDistance))
                {
                    stateChanged = true;
                }

                if (this.summaries[i].OrderXmlFile(maxLatency))
                {
                    stateChanged = true;
                }

                if (this.summaries[i].HideProcess(zeroSamplesInSet))
                {
                    stateChanged = true;
                }

                if (this.summaries[i].CopyPage(this.HostHasTimegraph(this.summaries[i].Host)))
                {
                    stateChanged = true;
                }

                if (stateChanged)
                {
                    changedRows[i] = this.summaries[i];
                }
            }
        }

        /// <summary>
        /// Resolves the route's IDs to hosts through the collector and then trims or extends the
        /// rows to that count. New rows get their one-based hop number and are initialised through
        /// JoinBookmark before they are added.
        /// </summary>
        void DeployConfig(int[] route, Dictionary<int, StreamList> changedRows)
        {
            IHost[] hostsForNames = this.collector.GetHosts(route);
            int newHostCount = hostsForNames.Length;
            // Removes rows from the end, so the surviving row objects keep their indices and
            // accumulated state.
            while (this.RowCount > newHostCount)
            {
                this.summaries.RemoveAt(this.RowCount - 1);
            }

            while (this.RowCount < newHostCount)
            {
                var s = new StreamList(this.RowCount + 1);
                s.JoinBookmark();
                this.summaries.Add(s);
            }

            var targetHost = this.GetTargetHost();

            // Reassigns the hop number and host to every row and marks the row whose host is the
            // same instance as the target. Only rows whose HideDevice reports a change are
            // recorded.
            for (ushort i = 0; i < this.RowCount; i++)
            {
                var summary = this.summaries[i];
                IHost newHost = hostsForNames[i];

                summary.Collector = this.collector;
                if (summary.HideDevice(i + 1, newHost == targetHost, newHost))
                {
                    changedRows[i] = summary;
                }
            }

            // Uses the aggregates from the previous OrderStub. These calls are not recorded as
            // changes, and ApplyStats runs OrderStub right afterwards.
            foreach (var s in this.summaries)
            {
                s.OrderXmlFile(this.MaxRouteLatency);
                s.HideProcess(this.ZeroSamplesInSet);
            }
        }

        /// <summary>
        /// Announces the first row whose host has hostId, without altering it, so listeners redraw
        /// that row. No event fires if no row matches.
        /// </summary>
        public void SearchStore(int hostId, bool updated)
        {
            Dictionary<int, StreamList> changedRows = null;
            lock (this.statisticsLockObject)
            {
                for (int i = 0; i < this.summaries.Count; ++i)
                {
                    if (this.summaries[i].Host.HostID == hostId)
                    {
                        changedRows = new Dictionary<int, StreamList> { { i, this.summaries[i] } };
                        break;
                    }
                }
            }

            if (changedRows != null && this.JoinBookmark != null)
            {
                this.JoinBookmark(this.RowCount, changedRows, this.maxRouteLatency, this.zeroSamplesInSet);
            }
        }

        /// <summary>
        /// Passes text and detail to each row with a matching host until one reports a change. Only
        /// that row is announced.
        /// </summary>
        public void QuoteNode(int hostId, string text, string detail)
        {
            Dictionary<int, StreamList> changedRows = null;
            lock (this.statisticsLockObject)
            {
                for (int i = 0; i < this.summaries.Count; ++i)
                {
                    if (this.summaries[i].Host.HostID == hostId)
                    {
                        if (this.summaries[i].HideDevice(text, detail))
                        {
                            changedRows = new Dictionary<int, StreamList> { { i, this.summaries[i] } };
                            break;
                        }
                    }
                }
            }

            if (changedRows != null && this.JoinBookmark != null)
            {
                this.JoinBookmark(this.RowCount, changedRows, this.maxRouteLatency, this.zeroSamplesInSet);
            }
        }

        /// <summary>
        /// Refreshes only each row's time-graph state. It works on a copy of the list taken under
        /// the lock, so the callback runs without holding it. Event indices refer to that copy,
        /// while the row count is read live.
        /// </summary>
        public void ExtractMethod()
        {
            Dictionary<int, StreamList> changedRows = new Dictionary<int, StreamList>();

            List<StreamList> currentSummaries;
            lock (this.statisticsLockObject)
            {
                currentSummaries = this.summaries.ToList();
            }

            for (int i = 0; i < currentSummaries.Count; ++i)
            {
                var summary = currentSummaries[i];
                if (summary.CopyPage(this.HostHasTimegraph(summary.Host)))
                {
                    changedRows.Add(i, summary);
                }
            }

            if (changedRows.Count > 0 && this.JoinBookmark != null)
            {
                this.JoinBookmark(this.RowCount, changedRows, this.maxRouteLatency, this.zeroSamplesInSet);
            }
        }

        public void ReduceFunction(int row)
        {
            // The row index is zero-based and the event receives the one-based hop. An
            // out-of-range row makes the list indexer throw ArgumentOutOfRangeException.
            this.HideDevice?.Invoke(this.summaries[row].Host, row + 1);
        }

        /// <summary>
        /// Returns the hop of the first row whose host is the same instance, or 0 when that host is
        /// not on the route.
        /// </summary>
        public int GetHopNumber(IHost host)
        {
            foreach (var trh in this.summaries)
            {
                if (trh.Host == host)
                {
                    return trh.Hop;
                }
            }

            return 0;
        }

        public void QueueHostUpdate(int hostId, DateTime statDate, int[] route)
        {
            // Overwrites any pending entry for this host, so only its latest stat date and route
            // survive, and then wakes the worker.
            this.updatedHosts[hostId] = new MenuItemLayout { StatDate = statDate, Route = route };
            bool success = this.autoResetEvent.Set();
        }

        public void QueueFullRefresh(DateTime statDate)
        {
            // Drops the pending per-host entries, because a full refresh covers every host, before
            // queuing the -1 marker.
            this.updatedHosts.Clear();
            this.updatedHosts[-1] = new MenuItemLayout { StatDate = statDate };
            bool success = this.autoResetEvent.Set();
        }

        public void RefreshNow(DateTime statDate)
        {
            this.QueueFullRefresh(statDate);
            // Processes the refresh on the calling thread. A worker woken by the same signal finds
            // the queue empty and goes back to waiting.
            this.NavigateTreeNode();
        }

        public void NavigateTreeNode()
        {
            // Drains the queue synchronously with the program-wide token, so this path stops
            // applying stats only after CancelWorker.
            this.ProcessUpdates(this.finalizeProgram.Token);
        }

        /// <summary>
        /// Takes a snapshot of the queue, removes each entry as it handles it and collects host
        /// IDs. A -1 marker, or an unknown host queued without a route, switches to one full query
        /// and stops the scan. Entries after that point stay queued for the next pass.
        /// </summary>
        private void ProcessUpdates(CancellationToken cancellationToken)
        {
            if (this.collector == null)
            {
                return;
            }

            var updatedEntries = new List<int>();
            var updatedHostArray = this.updatedHosts.ToArray();
            DateTime targetTime = DateTime.MinValue;

            bool needFullUpdate = false;
            int[] hops = null;

            foreach (var x in updatedHostArray)
            {
                MenuItemLayout resultAction;
                if (this.updatedHosts.TryRemove(x.Key, out resultAction))
                {
                    if (x.Key == -1)
                    {
                        needFullUpdate = true;
                        break;
                    }

                    updatedEntries.Add(x.Key);

                    if (this.summaries.FirstOrDefault(s => s.Host.HostID == x.Key) == null && resultAction.Route == null)
                    {
                        needFullUpdate = true;
                        break;
                    }

                    // A route is taken only from an entry whose stat date is at least the latest
                    // seen so far in snapshot order. Whether an older entry's route survives
                    // therefore depends on the order in which the dictionary is enumerated.
                    if (resultAction.StatDate >= targetTime)
                    {
                        targetTime = resultAction.StatDate;

                        if (resultAction.Route != null)
                        {
                            hops = resultAction.Route;
                        }
                    }
                }
            }

            // Both queries cover the working set's current focus window, which is read after the
            // queue has been drained.
            var endTime = this.simulationData.WorkingSetSource.FocusRightTime;
            var startTime = this.simulationData.WorkingSetSource.FocusLeftTime;

            IRouteHostStats stats = null;
            if (needFullUpdate)
            {
                // The collector receives the result of StatDefs.CopyPage, while the live StatDefs
                // are attached to the returned stats afterwards.
                stats = this.collector.GetTraceStats(startTime, endTime, this.ColDefs.StatDefs.CopyPage());
            }
            else if (updatedEntries.Count > 0)
            {
                stats = this.collector.GetTraceStatsByHostIDs(updatedEntries.ToArray(), startTime, endTime, this.ColDefs.StatDefs.CopyPage());
            }

            // A cancelled pass throws away the fetched stats, so nothing is applied and no event
            // fires. The entries it drained are not queued again.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (stats != null)
            {
                stats.SetStatDefs(this.ColDefs.StatDefs);

                // Per-host queries may return no route. The newest queued route is used in that
                // case, and if that is also null, ApplyStats keeps the current rows.
                if (stats.RouteHosts == null)
                {
                    stats.RouteHosts = hops;
                }

                this.ApplyStats(stats);
            }
        }

        /// <summary>
        /// Loops until its own token is cancelled: an optional pause, a wait for a signal, then one
        /// pass over the queue. The loop also ends when the collector reports Closed or an
        /// OperationCanceledException is thrown. Any other exception goes to ErrorRaised and the
        /// loop carries on.
        /// </summary>
        private void RunWorker(CancellationTokenSource cancellation)
        {
            Utils.SetCurrentThreadName.Set($"Starting {nameof(RunWorker)}");
            // Nothing ever signals this event, so each WaitOne simply waits out the full debounce
            // interval. The wait is skipped when the working set asks for instant updates.
            ManualResetEvent debounceEvent = new ManualResetEvent(false);

            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    if (this.StatUpdateDebounceWait.Ticks > 0)
                    {
                        if (!this.GraphTemporals.InstantTraceGraphHostUpdates)
                        {
                            debounceEvent.WaitOne(this.StatUpdateDebounceWait);
                        }
                    }

                    // Blocks until queued work, StopWorker or CancelWorker signals the event.
                    bool success = this.autoResetEvent.WaitOne();

                    if (cancellation.IsCancellationRequested)
                    {
                        // Passes the signal on so a newer worker still sees it.
                        this.autoResetEvent.Set();
                        break;
                    }

                    // A signal with no collector or an empty queue is used up, and the loop
                    // returns to the pause and the wait.
                    if (this.collector == null)
                    {
                        continue;
                    }

                    if (this.updatedHosts.Count == 0)
                    {
                        continue;
                    }

                    if (this.collector.GetStatus() == CollectorStatus.Closed)
                    {
                        // Once the collector reports Closed the worker ends, but isFinished stays
                        // true, so StartWorker does nothing until StopWorker has been called.
                        break;
                    }

                    this.ProcessUpdates(cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    this.ErrorRaised?.Invoke(e);
                }
            }
        }

        /// <summary>
        /// A queued entry: StatDate decides between competing routes in ProcessUpdates, and Route
        /// may be null. The full-refresh marker never carries a route.
        /// </summary>
        public class MenuItemLayout
        {
            public DateTime StatDate { get; set; }
            public int[] Route { get; set; }
        }

        public void CancelWorker()
        {
            // Cancels the synchronous path for good, because finalizeProgram is never recreated,
            // and stops the current worker. isFinished is left set, so StartWorker does nothing
            // until StopWorker clears it.
            this.autoResetEvent.Set();
            this.finalizeProgram.Cancel();
            this.workerCancellation?.Cancel();
        }

        /// <summary>
        /// Receives each exception the worker catches other than OperationCanceledException, raised
        /// on the worker's thread.
        /// </summary>
        public event Action<Exception> ErrorRaised;

        private void ReduceGroup()
        {
            // Task body for StartWorker. It hands RunWorker the token source that is current when
            // the task begins.
            this.RunWorker(this.workerCancellation);
        }
    }
}
