/*
 * Keeps the graph view of one collector host: the visible time window, the plot resolution, a
 * cache of data-point buckets keyed by tick, and the latency scale. ReduceGroup must run first,
 * because it sets Collector, Host, GraphTemporals and the host event subscription that the other
 * members use. Setters that change the view raise LoadPackage, whose OnViewChanged handler wakes
 * RefreshLoop, the background loop started by ViewConfig. Each pass of the loop snapshots the
 * view, compares it with lastState and calls LoadBuckets to fetch from the collector and merge
 * into the cache. ReplaceDockingPane turns that cache into one DeviceInfo per plot point and
 * adjusts MaxLatency, and FreeEmulator derives the axis lines from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Utils.Threading;
using Seldevel.Controller;
using Seldevel.Hosting;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Utils;

namespace CoreLib
{
    public partial class ClientSet : IDisposable
    {
        public delegate void VectorSerializer(int hopNumber, IHost host);
        private int hopNumber;
        /// <summary>
        /// Last preferred name for which SearchStore raised OrderStub, so an unchanged name does
        /// not raise the event again.
        /// </summary>
        private string lastPreferredName = string.Empty;
        private TimeSpan viewPeriod;
        /// <summary>
        /// Starts at -1 so CleanMemory does nothing until a plot width is set. The setter ignores
        /// values of zero or less, so once the count is positive it stays positive, and
        /// TicksPerPoint never divides by zero.
        /// </summary>
        private int plotPointCount = -1;
        /// <summary>
        /// When this has no ticks set, the ViewRightTime getter returns the current UTC time
        /// instead, so an unset view follows now.
        /// </summary>
        private DateTime viewRightTime;
        private DateTime mostRecentTime;
        private DateTime oldestPossibleTime;

        public EditorEventArgs TickMarks { get; private set; }
        /// <summary>
        /// The cache. Its keywordsInitialized collection is indexed by tick key, and the code
        /// treats Keys[0] as the oldest entry. That same collection is also the lock object for
        /// every read or change of the cache and of the view snapshot.
        /// </summary>
        private readonly PaneList buckets = new PaneList();
        private IList<IComment> comments = new List<IComment>();
        /// <summary>
        /// Starts true so the first comment query that allows refresh loads comments from the
        /// collector.
        /// </summary>
        private bool commentsDirty = true;
        private float maxLatencyValue;
        /// <summary>
        /// Reused between ReplaceDockingPane calls and only reallocated when PlotPointCount
        /// changes.
        /// </summary>
        private DeviceInfo[] bucketInfos;

        public MenuAttribute InvokeOnMainThread { get; set; }
        /// <summary>
        /// Makes ViewConfig start RefreshLoop at most once. It is never reset, so a loop that has
        /// ended is not restarted.
        /// </summary>
        private bool refreshStarted;
        private bool isHighlighted;

        public event PaneEventArgs HideDevice;
        public delegate void EmulatorLayout(bool isLoading);

        public event EmulatorLayout JoinBookmark;

        /// <summary>
        /// Snapshot of the state used by the last LoadBuckets call. CleanMemory skips loading when
        /// a new snapshot matches it.
        /// </summary>
        private DriveConverter lastState = new DriveConverter();
        /// <summary>
        /// A value snapshot of the view and cache parameters, taken under the bucket lock so that a
        /// load works on one consistent set of values.
        /// </summary>
        public class DriveConverter
        {
            public long OldestContained { get; set; }
            public long NewestContained { get; set; }
            public long ViewLeftTicks { get; set; }
            public long ViewRightTicks { get; set; }
            public long TicksPerPoint { get; set; }
            public long OldestPossibleTicks { get; set; }
            public long MostRecentTicks { get; set; }
            public int PlotPointCount { get; set; }
            public TimeSpan ViewPeriod { get; set; }
            public bool JitterEnabled { get; set; }

            /// <summary>
            /// Returns true when any field differs. ViewPeriod itself is not compared, but with a
            /// fixed right edge a period change still shows up in ViewLeftTicks and TicksPerPoint.
            /// </summary>
            public bool HideDevice(DriveConverter other)
            {
                return OldestContained != other.OldestContained ||
                       NewestContained != other.NewestContained ||
                       ViewLeftTicks != other.ViewLeftTicks ||
                       ViewRightTicks != other.ViewRightTicks ||
                       TicksPerPoint != other.TicksPerPoint ||
                       OldestPossibleTicks != other.OldestPossibleTicks ||
                       MostRecentTicks != other.MostRecentTicks ||
                       PlotPointCount != other.PlotPointCount ||
                       JitterEnabled != other.JitterEnabled;
            }
        }

        public event Action EnableEditor;
        public delegate void DomainAttribute(int hostID);
        public delegate void StreamSite(ClientSet sender, DateTime ViewRightTime, TimeSpan ViewPeriod);

        public event DomainAttribute UnregisterServer;
        public event StreamSite LoadPackage;

        /// <summary>
        /// Created signalled, so the first WaitOne in RefreshLoop returns at once and the loop does
        /// an initial load without waiting for a view change.
        /// </summary>
        private AutoResetEvent refreshSignal = new AutoResetEvent(true);
        /// <summary>
        /// Cancelled by Dispose. RefreshLoop checks it each time it wakes.
        /// </summary>
        private CancellationTokenSource refreshCancellation = new CancellationTokenSource();

        public delegate void PluginSettings(float maxLatency);
        public delegate void ServerDesigner(DateTime mostRecentTime);
        public event PluginSettings ExtractEditor;
        public event ServerDesigner OrderXmlFile;

        public event EventHandler<ushort> HideProcess;
        public event Action CopyPage;

        private Seldevel.Controller.ICollector collector;

        public Seldevel.Controller.ICollector Collector
        {
            get { return collector; }
            set
            {
                // A new collector has its own comments, so marking them dirty makes the next
                // refreshing query fetch them again.
                collector = value;
                commentsDirty = true;
            }
        }

        public event VectorSerializer OrderStub;
        public event Action<ClientSet> DeployConfig;

        public ProcessTree GraphTemporals { get; private set; }
        public Seldevel.Model.IHost Host { get; private set; }
        public string Key { get; private set; }
        public LicenseStatusMode EffectiveMode { get; private set; }
        public bool IsTracing => Collector.GetStatus() == CollectorStatus.Running;

        public string MostUsefulName
        {
            get
            {
                // Uses the preferred name unless HostName equals a fixed resource name. Otherwise
                // it falls back to the IP address text, or to fixed text when there is no host or
                // no IP address.
                if (Host != null && Host.PreferredName != null && Host.HostName != nameof(global::CoreLib.Properties.Resources._0_0_MagicClass_Resources_Unexecute_Leave_Start)) return Host.PreferredName;
                return Host == null || Utils.IpAddressExtension.IsNull(Host.IPAddress) ? nameof(global::CoreLib.Properties.Resources._0_0_Index_Break_End) : Utils.IpAddressExtension.ToStringSafe(Host.IPAddress);
            }
        }
        public int HopNumber
        {
            get { return hopNumber; }
            set
            {
                // Both events fire only on a real change. HideProcess receives the value cast to
                // ushort, so in an unchecked context a number outside 0 to 65535 wraps around.
                if (value != hopNumber)
                {
                    hopNumber = value;
                    HideProcess?.Invoke(this, (ushort)HopNumber);
                    OrderStub?.Invoke(HopNumber, Host);
                }
            }
        }

        private void OnHostNameChanged(IHostNameResolutionArgs args)
        {
            // until this event gets removed, we might get a call after the collector was closed
            if(Collector.GetHost(args.HostID) == null) return;
            // SearchStore raises OrderStub only when the preferred name really changed.
            SearchStore();
        }

        public void SearchStore()
        {
            // Compares against the name from the last raise, so repeated name-resolution events
            // with the same result cause no redraw.
            if (Host.PreferredName == lastPreferredName) return;
            lastPreferredName = Host.PreferredName;
            OrderStub?.Invoke(HopNumber, Host);
        }

        public TimeSpan ViewPeriod
        {
            get { return viewPeriod; }
            set
            {
                // A changed period raises LoadPackage. After ReduceGroup, that signals the refresh
                // loop to reload buckets at the new resolution.
                if (value != viewPeriod)
                {
                    viewPeriod = value;
                    LoadPackage?.Invoke(this, ViewRightTime, ViewPeriod);
                }
            }
        }

        public DateTime ViewRightTime
        {
            get
            {
                // Default or zero ticks mean no fixed right edge, so the view reads as ending now.
                if (viewRightTime.Ticks <= 0)
                    return DateTime.UtcNow;
                return viewRightTime;
            }
            set
            {
                // Compares the backing field rather than the getter, so assigning DateTime.UtcNow
                // while unset counts as a change.
                if (viewRightTime != value)
                {
                    viewRightTime = value;
                    LoadPackage?.Invoke(this, viewRightTime, viewPeriod);
                }
            }
        }

        public Func<bool> IsJitterEnabled { get; set; }
        /// <summary>
        /// Reads false when no callback is set, as well as when the callback returns false.
        /// </summary>
        public bool JitterEnabled => IsJitterEnabled?.Invoke() == true;

        public string GraphTimeLabel
        {
            get
            {
                // If either graph edge still holds a MinValue or MaxValue sentinel, there are no
                // real edges to show, so only the period is returned.
                if (GraphTemporals.TimeGraphLeftTime == DateTime.MinValue || GraphTemporals.TimeGraphLeftTime == DateTime.MaxValue || GraphTemporals.TimeGraphRightTime == DateTime.MinValue || GraphTemporals.TimeGraphRightTime == DateTime.MaxValue)
                {
                    return ViewPeriod.ToDisplayString();
                }

                DateTime startLocal = GraphTemporals.TimeGraphLeftTime.ToLocalTime();
                DateTime endLocal = GraphTemporals.TimeGraphRightTime.ToLocalTime();
                // True when the two edges are less than one hour apart. Each edge is also told
                // whether it lies within the last day, and both results are passed to
                // EditorEventArgs for formatting.
                var sameDay = (endLocal - startLocal) < TimeSpan.FromHours(1);
                var startSimpleString = EditorEventArgs.DirectoryResolver.HideDevice(EditorEventArgs.UnregisterServer(startLocal, (DateTime.Now - startLocal) < TimeSpan.FromDays(1), sameDay));
                var endSimpleString = EditorEventArgs.DirectoryResolver.HideDevice(EditorEventArgs.UnregisterServer(endLocal, (DateTime.Now - endLocal) < TimeSpan.FromDays(1), sameDay));

                return string.Format(nameof(global::CoreLib.Properties.Resources._0_0_Index_Break_End), ViewPeriod.ToDisplayString(), startSimpleString, endSimpleString);
            }
        }

        /// <summary>
        /// Clamps a proposed right edge into the traced range. Example: with a 10 minute period the
        /// slack is 2 minutes. If the oldest trace is at 12:00, the lower bound is 11:58. A right
        /// edge of 12:05 gives a left edge of 11:55, so the right edge moves to 12:08.
        /// </summary>
        public DateTime QuoteNode(DateTime rightTime)
        {
            DateTime viewLeftTime = rightTime - ViewPeriod;

            // Lets the left edge go past the oldest trace by up to 20% of the period.
            const float FUTURE_FUDGE = 0.2f;
            var futureTime = (long)(ViewPeriod.Ticks * FUTURE_FUDGE);
            var oldestTime = OldestPossibleTime.AddTicks(-futureTime);
            if (viewLeftTime < oldestTime)
            {
                rightTime = oldestTime + ViewPeriod;
            }

            // The clamp to the newest trace is applied last, so it wins. With MostRecentTime at
            // 12:03, the example above returns 12:03 even though its left edge then falls before
            // the lower bound.
            if (rightTime > MostRecentTime)
            {
                // MinValue means no trace time is known yet, so the edge is left unclamped.
                if (MostRecentTime != DateTime.MinValue)
                {
                    rightTime = MostRecentTime;
                }
            }
            return rightTime;
        }

        public void ExtractMethod()
        {
            // Leaves the Change mode entered by DeleteWindow before the view returns to live
            // scrolling.
            if (GraphTemporals.InteractionMode == ProcessTree.PathOptions.Change)
            {
                GraphTemporals.InteractionMode = ProcessTree.PathOptions.Labeling;
            }
            // Live scrolling is switched on before the jump, so handlers of the LoadPackage event
            // raised by ReduceFunction already see live mode.
            GraphTemporals.IsLiveScrolling = true;
            ReduceFunction();
        }

        public void ReduceFunction()
        {
            // Raises LoadPackage only when the right edge actually moves.
            ViewRightTime = MostRecentTime;
        }

        public void UpdateAction()
        {
            // Raises the event unconditionally with the raw fields, so the view refreshes even
            // when nothing changed. viewRightTime may be default here, unlike the getter's value.
            LoadPackage?.Invoke(this, viewRightTime, viewPeriod);
        }

        public DateTime ViewLeftTime => ViewRightTime == DateTime.MinValue ? DateTime.MinValue : (ViewRightTime - ViewPeriod);

        public DateTime OldestPossibleTime
        {
            get { return oldestPossibleTime; }
            set { oldestPossibleTime = value; }
        }

        public DateTime MostRecentTime
        {
            get { return mostRecentTime; }
            // Raises OrderXmlFile only on change. OldestPossibleTime raises no event.
            set
            {
                if (mostRecentTime != value)
                {
                    mostRecentTime = value;
                    OrderXmlFile?.Invoke(value);
                }
            }
        }

        public int PlotPointCount
        {
            get { return plotPointCount; }
            set
            {
                // Non-positive widths are ignored, which keeps TicksPerPoint and ConnectOutline
                // from dividing by zero or by a negative count.
                if (value <= 0) return;
                if (plotPointCount != value)
                {
                    plotPointCount = value;
                    LoadPackage?.Invoke(this, ViewRightTime, ViewPeriod);
                }
            }
        }

        /// <summary>
        /// Maps a time to a fractional plot-point position. Example: a 60 s view with 300 points
        /// and a time 15 s after the left edge gives 15 / 60 * 300 = 75. Times outside the view
        /// give values below 0 or above PlotPointCount. A zero-length view returns 0.
        /// </summary>
        public double ConnectOutline(DateTime time)
        {
            if (ViewRightTime == ViewLeftTime) return 0;
            return (time - ViewLeftTime).TotalSeconds /
                   (ViewRightTime - ViewLeftTime).TotalSeconds *
                   PlotPointCount;
        }

        /// <summary>
        /// Integer division drops the remainder. Example: 10 minutes is 6,000,000,000 ticks, and
        /// divided over 600 points that is 10,000,000 ticks, one second per point. Before a width
        /// is set the count is -1, so this value is negative.
        /// </summary>
        public long TicksPerPoint => ViewPeriod.Ticks / PlotPointCount;

        public float MaxLatency
        {
            get { return maxLatencyValue; }
            set
            {
                // Zero is ignored, so a pass where every latency is zero keeps the previous scale.
                // Only a real change raises ExtractEditor through ReplaceDisk.
                if (maxLatencyValue != value)
                {
                    if (value != 0)
                    {
                        maxLatencyValue = value;
                        ReplaceDisk();
                    }
                }
            }
        }

        public float PrintIcon()
        {
            // When the mo callback is set, its result overrides the stored maximum. FreeEmulator
            // reads the scale through this method.
            return mo?.Invoke(this) ?? maxLatencyValue;
        }

        public void ReplaceDisk()
        {
            ExtractEditor?.Invoke(maxLatencyValue);
        }

        public delegate float TextFileCollection(ClientSet tgViewModel);
        public TextFileCollection mo;

        public void ViewConfig()
        {
            if (refreshStarted) return;
            refreshStarted = true;
            // Runs the loop on a long-running task so its blocking WaitOne does not hold a pool
            // thread.
            Task.Factory.StartNew(RefreshLoop, TaskCreationOptions.LongRunning);
        }

        private void OnCommentsChanged(ICommentChangeArgs args)
        {
            // Marks comments dirty so the next query refetches them, then forces a view refresh.
            commentsDirty = true;
            UpdateAction();
        }

        public bool IsHighlighted
        {
            get { return isHighlighted; }
            set
            {
                if (isHighlighted != value)
                {
                    isHighlighted = value;
                    NavigateTreeNode?.Invoke(this);
                }
            }
        }

        public event Action<ClientSet> NavigateTreeNode;

        public static string RebuildDockingPane(string collectorId, int hostId)
        {
            // Joins the collector id, a fixed resource separator and the host id. ReduceGroup
            // stores the result as Key.
            return string.Concat(collectorId, nameof(global::CoreLib.Properties.Resources._51_0___deployXml_Dispose_Continue_Continue), hostId);
        }

        public void ReduceGroup(ICollector collector, Seldevel.Model.IHost host, DirectoryStream settings, ProcessTree temporals, LicenseStatusMode effectiveMode)
        {
            // Collector has to be set before GetHostEvents is called on it. The host event and
            // comment subscriptions made here are removed again in Dispose.
            Collector = collector;
            hostEvents = Collector.GetHostEvents(host.HostID);
            hostEvents.HostNameChanged += OnHostNameChanged;
            Collector.CommentsChanged += OnCommentsChanged;
            EffectiveMode = effectiveMode;
            TickMarks = new EditorEventArgs(this, settings);
            GraphTemporals = temporals;
            // The view is read from the backing fields so that no LoadPackage event fires during
            // setup.
            viewRightTime = GraphTemporals.TimeGraphRightTime;
            viewPeriod = GraphTemporals.TimeGraphPeriod;
            Key = RebuildDockingPane(collector.CollectorID, host.HostID);
            Host = host;
            // Set through the field so that ExtractEditor does not fire. Because -1 is below any
            // real scale, the first ReplaceDockingPane result replaces it unless that result
            // rounds to zero.
            maxLatencyValue = -1;
            // Both trace bounds fall back to ViewRightTime, which is the current time when no
            // right edge is set, when the temporals hold MinValue.
            oldestPossibleTime = (GraphTemporals.OldestTrace != DateTime.MinValue ? GraphTemporals.OldestTrace : ViewRightTime);
            mostRecentTime = (GraphTemporals.MostRecentTrace != DateTime.MinValue ? GraphTemporals.MostRecentTrace : ViewRightTime);
            // Subscribed last, so none of the assignments above triggers a refresh.
            LoadPackage += OnViewChanged;
        }

        private void OnViewChanged(ClientSet sender, DateTime rightTime, TimeSpan period)
        {
            // Only wakes the loop. The load runs on the refresh thread, not in the code that
            // raised the event.
            BatchBuildImage();
        }

        public void DisposeLine()
        {
            DeployConfig?.Invoke(this);
        }

        public void CheckSymbol()
        {
            CopyPage?.Invoke();
        }

        public void BatchBuildImage()
        {
            // An AutoResetEvent stays set until one waiter passes, so several changes before the
            // loop wakes collapse into a single pass.
            refreshSignal.Set();
        }

        private Tuple<AspectEditor, DriveConverter> CaptureState()
        {
            lock (buckets.keywordsInitialized)
            {
                // Properties are read through their getters, so an unset right edge is captured as
                // the current time.
                var state = new DriveConverter
                {
                    OldestContained = buckets.OldestContained,
                    NewestContained = buckets.NewestContained,
                    ViewLeftTicks = ViewLeftTime.Ticks,
                    ViewRightTicks = ViewRightTime.Ticks,
                    TicksPerPoint = TicksPerPoint,
                    OldestPossibleTicks = OldestPossibleTime.Ticks,
                    MostRecentTicks = MostRecentTime.Ticks,
                    PlotPointCount = PlotPointCount,
                    ViewPeriod = ViewPeriod,
                    JitterEnabled = JitterEnabled
                };
                // The cache is asked for the tick range it is missing for this view. The range and
                // the snapshot are taken under one lock so they match.
                var range = buckets.JoinBookmark(ViewPeriod, PlotPointCount, JitterEnabled, ViewLeftTime, ViewRightTime, OldestPossibleTime, MostRecentTime, TicksPerPoint);
                return Tuple.Create(range, state);
            }
        }

        private Tuple<AspectEditor, DriveConverter> CaptureStateOnMainThread()
        {
            // CleanMemory treats a TimeoutException from this call as a missing snapshot. The
            // limit is six seconds.
            return CopyBookmark<Tuple<AspectEditor, DriveConverter>>(CaptureState, TimeSpan.FromSeconds(6));
        }

        /// <summary>
        /// Runs the function through InvokeOnMainThread, or on this thread when no main thread is
        /// set (no UI).
        /// </summary>
        private T CopyBookmark<T>(Func<T> function, TimeSpan timeout)
        {
            if (InvokeOnMainThread == null)
                return function();
            // The result stays default(T) unless the delegate actually runs the lambda.
            T result = default(T);
            InvokeOnMainThread(() => result = function(), timeout);
            return result;
        }

        public void CleanMemory(bool force)
        {
            // Returns until a plot width has been set.
            if (PlotPointCount <= 0) return;

            Tuple<AspectEditor, DriveConverter> snapshot = null;
            try
            {
                snapshot = CaptureStateOnMainThread();
            }
            catch (TimeoutException)
            {
                // Without force, a missed snapshot just skips this pass. The next signal tries
                // again.
                if (!force) return;
            }

            if (snapshot != null)
            {
                AspectEditor range = snapshot.Item1;
                DriveConverter state = snapshot.Item2;
                // Nothing is loaded when the range reports true from JoinBookmark, when it is
                // empty or inverted, or when the snapshot equals lastState.
                if (range.JoinBookmark() == true || range.Start >= range.End || !lastState.HideDevice(state)) return;

                LoadBuckets(range, state);

                // lastState is only replaced after LoadBuckets, and LoadBuckets has already
                // updated the contained bounds in this snapshot.
                lastState = state;
            }
            else if (ReferenceEquals(snapshot, null) && force)
            {
                // Forced path with no snapshot: clears the cache and captures state on the calling
                // thread under the lock, then loads without the unchanged check.
                lock (buckets.keywordsInitialized)
                {
                    buckets.HideDevice();
                    snapshot = CaptureState();
                }
                LoadBuckets(snapshot.Item1, snapshot.Item2);

                lastState = snapshot.Item2;
            }
        }

        private void RefreshLoop()
        {
            Utils.SetCurrentThreadName.Set(nameof(global::CoreLib.Properties.Resources._54_0___avatarclient_Switch_For));

            try
            {
                while (true)
                {
                    // Blocks until a view change, a comment change or Dispose sets the signal.
                    refreshSignal.WaitOne();

                    // Dispose cancels before it signals, so a wake-up caused by Dispose leaves
                    // here instead of loading again.
                    if (refreshCancellation.IsCancellationRequested || Collector.GetStatus() == CollectorStatus.Closed)
                        break;

                    // Not forced, so a main-thread timeout skips the pass instead of reloading.
                    CleanMemory(false);
                }
            }
            catch (FormStack)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception is reported through HideDevice and ends the loop. The two
                // earlier catches end it silently. refreshStarted stays true in every case.
                HideDevice?.Invoke(ex);
            }
        }

        private void LoadBuckets(AspectEditor range, DriveConverter state)
        {
            // Announces that loading has started. The matching false is raised at the end unless
            // the collector closed.
            JoinBookmark?.Invoke(true);
            DateTime startTime = new DateTime(range.Start);
            DateTime endTime = new DateTime(range.End);
            // The cache keeps five view periods on each side of the view. Example: with a 10
            // minute view from 12:00 to 12:10, entries from 11:10 to 13:00 are kept.
            long margin = state.ViewPeriod.Ticks * 5;
            long oldestKept = state.ViewLeftTicks - margin;
            long newestKept = state.ViewRightTicks + margin;
            if (Collector.GetStatus() == CollectorStatus.Closed) return;
            bool reload = false;

            // If the requested range reaches outside the kept area, the cache is rebuilt around
            // the view instead of being extended.
            if (startTime.Ticks < oldestKept || endTime.Ticks > newestKept)
            {
                reload = true;
                // Pads by a third of the view width, rounded down to whole points. Example: a 10
                // minute width at 1 s per point gives 200 s of padding, so the fetch runs from
                // 11:56:40 to 12:13:20.
                long padding = (state.ViewRightTicks - state.ViewLeftTicks) / 3;
                padding -= padding % state.TicksPerPoint;
                startTime = new DateTime(state.ViewLeftTicks - padding);
                endTime = new DateTime(state.ViewRightTicks + padding);
                state.NewestContained = long.MinValue;
                state.OldestContained = long.MinValue;
            }

            // The fetch runs outside the lock, so readers of the cache are not held up by the
            // collector call.
            var result = Collector.GetDataPointBuckets(Host.HostID, startTime, endTime, state.TicksPerPoint, state.JitterEnabled);
            lock (buckets.keywordsInitialized)
            {
                // A rebuild, or any change of width, period or jitter mode, means the cached keys
                // use different spacing, so the whole cache is cleared.
                if (reload || buckets.PlotPointCount != state.PlotPointCount || buckets.ViewPeriod != state.ViewPeriod || buckets.JitterEnabled != state.JitterEnabled)
                {
                    buckets.HideDevice();
                }
                else
                {
                    // lastBeforeWindow is picked from the entries with keys up to oldestKept. The
                    // first loop drops older entries from the front but stops at that entry's key,
                    // so one entry before the kept range can remain.
                    var lastBeforeWindow = PageStack.EnableEditor(buckets.keywordsInitialized.Where(p => p.Key <= oldestKept), p => p.Key);
                    while ((buckets.keywordsInitialized.Count > 0) && (buckets.keywordsInitialized.Keys[0] < oldestKept) && (buckets.keywordsInitialized.Keys[0] != lastBeforeWindow.Key))
                    {
                        buckets.keywordsInitialized.RemoveAt(0);
                    }
                    // Drops entries newer than the kept range from the back.
                    while ((buckets.keywordsInitialized.Count > 0) && (buckets.keywordsInitialized.Keys[buckets.keywordsInitialized.Count - 1] > newestKept))
                    {
                        buckets.keywordsInitialized.RemoveAt(buckets.keywordsInitialized.Count - 1);
                    }
                }

                if (result != null)
                {
                    foreach (var bucket in result.Points)
                    {
                        // UnitNumber counts back from the end of the fetched range. Example: with
                        // the end at 12:13:20 and 1 s per point, unit 3 lands at 12:13:17. A
                        // bucket at an existing key overwrites it.
                        var offsetTicks = state.TicksPerPoint * bucket.UnitNumber;
                        var bucketTime = endTime - TimeSpan.FromTicks(offsetTicks);
                        buckets.keywordsInitialized[bucketTime.Ticks] = bucket;
                    }
                }
                // Records the bounds the cache really holds, with MinValue when it is empty.
                state.OldestContained = buckets.keywordsInitialized.Count == 0 ? long.MinValue : buckets.keywordsInitialized.Keys[0];
                state.NewestContained = buckets.keywordsInitialized.Count == 0 ? long.MinValue : buckets.keywordsInitialized.Keys[buckets.keywordsInitialized.Count - 1];
                // Stores the parameters these buckets were built with, so the next load can detect
                // a change.
                buckets.JitterEnabled = state.JitterEnabled;
                buckets.PlotPointCount = state.PlotPointCount;
                buckets.ViewPeriod = state.ViewPeriod;
            }
            // If the collector closed during the fetch, the method returns without raising the
            // completion events.
            if (Collector.GetStatus() == CollectorStatus.Closed) return;
            JoinBookmark?.Invoke(false);
            UnregisterServer?.Invoke(Host.HostID);
        }

        public DeviceInfo[] ReplaceDockingPane()
        {
            float maxLatency = (float)0;
            lock (buckets.keywordsInitialized)
            {
                if (ViewRightTime == DateTime.MinValue || buckets.keywordsInitialized.Count == 0)
                {
                    return new DeviceInfo[0];
                }
                // Two more slots than plot points, so the line can reach one point past each edge
                // of the view.
                int totalBucketCount = PlotPointCount + 2;
                if (bucketInfos == null || bucketInfos.Length != totalBucketCount)
                {
                    bucketInfos = new DeviceInfo[totalBucketCount];
                }
                {
                    int i = 0;
                    DeviceInfo info;
                    // Each slot is reset with HideDevice or created, so nothing from an earlier
                    // call carries over.
                    while (i < bucketInfos.Length)
                    {
                        info = bucketInfos[i];
                        if (info != null) info.HideDevice();
                        else bucketInfos[i] = (info = new DeviceInfo());
                        ++i;
                    }
                }
                long ticksPerPoint = TicksPerPoint;
                if (buckets.keywordsInitialized.Keys.Count == 0)
                {
                    return bucketInfos;
                }
                // Start tick of the highest-numbered slot. Filling then works from the newest slot
                // down to the oldest.
                long oldestWantedTicks = ReduceStub(totalBucketCount - 1, ticksPerPoint);
                int idx = QueueProvider.JoinBookmark<long>(buckets.keywordsInitialized.Keys, oldestWantedTicks);
                if (idx < 0)
                {
                    // A negative result is treated as the bitwise complement of an insertion
                    // point, as with Array.BinarySearch. A point past the last key is clamped to
                    // the last entry.
                    idx = ~idx;
                    {
                        if (idx == buckets.keywordsInitialized.Keys.Count)
                            idx--;
                    }
                }
                long dataBucketTimeTicks = buckets.keywordsInitialized.Keys[idx];
                IDataPointBucket dataBucket = buckets.keywordsInitialized.Values[idx];
                int lastReferencedInvididualBucket = -1;
                for (int bucketNum = totalBucketCount - 1; bucketNum >= 0; --bucketNum)
                {
                    DeviceInfo bucketInfo = bucketInfos[bucketNum];
                    long bucketStartTicks = ReduceStub(bucketNum, ticksPerPoint);
                    // Steps back to the earliest cached entry whose key is still at or after this
                    // slot's start.
                    while (idx > 0 && buckets.keywordsInitialized.Keys[idx - 1] >= bucketStartTicks)
                    {
                        --idx;
                        dataBucket = buckets.keywordsInitialized.Values[idx];
                        dataBucketTimeTicks = buckets.keywordsInitialized.Keys[idx];
                    }
                    if (dataBucketTimeTicks >= bucketStartTicks)
                    {
                        // If the slot just filled used a start-trace entry and this slot maps to a
                        // different entry, that newer slot is marked as not participating.
                        if (lastReferencedInvididualBucket > -1 && lastReferencedInvididualBucket != idx && bucketNum < totalBucketCount - 1)
                        {
                            bucketInfos[bucketNum + 1].HasNotParticipating = true;
                            lastReferencedInvididualBucket = -1;
                        }
                        // The entry lies more than one of its own periods after this slot's start.
                        // At index 0 the earlier slots get no data. Otherwise the slot is marked
                        // not participating for a start trace, or shows only the entry's first
                        // sample.
                        if (bucketStartTicks < dataBucketTimeTicks - dataBucket.Period)
                        {
                            if (idx == 0)
                                break;
                            if (dataBucket.IsStartTrace)
                            {
                                bucketInfo.HasNotParticipating = true;
                            }
                            else
                            {
                                bucketInfo.AverageLatency = dataBucket.FirstLatency;
                                bucketInfo.Jitter = dataBucket.Jitter;
                                bucketInfo.LatencyCount = 1;
                                bucketInfo.LostPacketCount = (short)(DialogHelper.JoinBookmark(dataBucket.FirstLatency) ? 1 : 0);
                                bucketInfo.HasNotParticipating = dataBucket.FirstIsNotParticipating;
                            }
                            lastReferencedInvididualBucket = -1;
                        }
                        else
                        {
                            // The slot falls within the entry's period, so it takes the entry's
                            // aggregate values. A start-trace entry is remembered for the check at
                            // the top of the next slot.
                            bucketInfo.AverageLatency = dataBucket.AverageLatency;
                            bucketInfo.Jitter = dataBucket.Jitter;
                            bucketInfo.LatencyCount = dataBucket.LatencyCount;
                            bucketInfo.LostPacketCount = dataBucket.LostPacketCount;
                            bucketInfo.HasNotParticipating = dataBucket.HasNotParticipating;
                            if (dataBucket.IsStartTrace)
                                lastReferencedInvididualBucket = idx;
                            else
                                lastReferencedInvididualBucket = -1;
                        }
                        bucketInfo.LatencyMinimum = dataBucket.LatencyMinimum;
                        bucketInfo.LatencyMaximum = dataBucket.LatencyMaximum;
                        bucketInfo.Jitter = dataBucket.Jitter;
                        bucketInfo.BucketNumber = bucketNum;
                        // Marks the slot as filled. The connector pass and the maximum below only
                        // use filled slots.
                        bucketInfo.keywordsInitialized = true;
                        if (bucketInfo.AverageLatency > maxLatency)
                            maxLatency = bucketInfo.AverageLatency;
                    }
                }
                for (int i = 0; i < bucketInfos.Length; ++i)
                {
                    DeviceInfo current = bucketInfos[i];
                    if (current.keywordsInitialized)
                    {
                        var next = i + 1 < bucketInfos.Length ? bucketInfos[i + 1] : null;
                        var previous = i > 0 ? bucketInfos[i - 1] : null;
                        if (previous != null)
                        {
                            // The connector is the lower of the neighbouring values that are below
                            // the current one and non-negative. Example: current 50, previous 30,
                            // next 20 gives 30, then 20.
                            if (current.AverageLatency > previous.AverageLatency && previous.AverageLatency >= 0f)
                            {
                                current.AverageLatencyConnector = previous.AverageLatency;
                            }
                            if (current.Jitter > previous.Jitter && previous.Jitter >= 0f)
                            {
                                current.JitterConnector = previous.Jitter;
                            }
                        }
                        if (next != null)
                        {
                            // The next neighbour replaces the connector only while it is still NaN
                            // or higher, so the lower neighbour wins. For jitter, the next value
                            // is also taken only when that slot has data.
                            if (current.AverageLatency > next.AverageLatency && next.AverageLatency >= 0f && (float.IsNaN(current.AverageLatencyConnector) || next.AverageLatency < current.AverageLatencyConnector))
                            {
                                current.AverageLatencyConnector = next.AverageLatency;
                            }
                            if (current.Jitter > next.Jitter && next.Jitter >= 0f && (float.IsNaN(current.JitterConnector) || next.Jitter < current.JitterConnector))
                            {
                                if (next.HasData)
                                    current.JitterConnector = next.Jitter;
                            }
                        }
                    }
                }
                // Rounds the maximum up to a readable step: 0.123 becomes 0.13, 2.31 becomes 2.4,
                // 7.2 becomes 8, and 43 becomes 60 (the next ten plus ten).
                if (maxLatency < 0.2)
                {
                    maxLatency = (float)Math.Ceiling(maxLatency * 100f) / 100f;
                }
                else if (maxLatency < 4)
                {
                    maxLatency = (float)Math.Ceiling(maxLatency * 10f) / 10f;
                }
                else if (maxLatency < 10)
                {
                    maxLatency = (float)Math.Ceiling((float)maxLatency);
                }
                else
                {
                    maxLatency = (float)Math.Ceiling(maxLatency / 10f) * 10f + 10f;
                }
                // The scale grows at once but shrinks only by more than 15%. Example: from 60, a
                // new value of 50 is about 17% lower and is applied, while 55 is about 8% lower
                // and is ignored.
                if (maxLatency > MaxLatency)
                {
                    MaxLatency = maxLatency;
                }
                else if ((MaxLatency - maxLatency) / MaxLatency > 0.15)
                {
                    MaxLatency = maxLatency;
                }
                // Returns the shared array, which the next call overwrites.
                return bucketInfos;
            }
        }
        /// <summary>
        /// Cache key for FreeEmulator. NaN never compares equal, so the first call always computes.
        /// </summary>
        private float lastScaleLatency = float.NaN;
        private double lastScaleHeight = double.NaN;
        private FormHelper lastScale;

        public FormHelper FreeEmulator(DisplaySettings displaySettings, double graphHeight)
        {
            // Returns the cached scale when neither the height nor the latency changed.
            float latency = PrintIcon();
            if (lastScaleHeight == graphHeight && lastScaleLatency == latency)
            {
                return lastScale;
            }
            lastScaleLatency = latency;
            lastScaleHeight = graphHeight;
            const float heightAdjustment = (float)10;
            var heights = new List<float>();
            // Aims for one line per 30 units of height, with at most ten lines.
            double approxIntervals = graphHeight / 30;
            if (approxIntervals > 10)
                approxIntervals = 10;
            double latencyIncrement = latency / approxIntervals;
            // Rounds the step to a leading two-digit number and snaps it to 10, 20, 25, 50, 75 or
            // 100. Example: latency 60 and height 300 give a step of 6, which becomes digit 60 at
            // order 0, snaps to 75 and ends as 7.5.
            int orderOfMagnitude = (int)Math.Round(Math.Log10(latencyIncrement));
            int digit = (int)Math.Round(latencyIncrement / Math.Pow(10, orderOfMagnitude - 1));
            if (digit < 10)
            {
                digit *= 10;
                --orderOfMagnitude;
            }

            if (digit <= 10)
                digit = 10;
            else if (digit <= 20)
                digit = 20;
            else if (digit <= 25)
                digit = 25;
            else if (digit <= 50)
                digit = 50;
            else if (digit <= 75)
                digit = 75;
            else
                digit = 100;

            latencyIncrement = Math.Round(digit / 10f, 2) * Math.Pow(10, orderOfMagnitude);
            // Continuing the example: 60 / 7.5 gives 8 lines, each 37.5 units apart, at heights
            // 262.5 down to 37.5. The line at 0 is dropped because it is not above 10.
            approxIntervals = Math.Round(latency / latencyIncrement);
            double intervalHeight = graphHeight / (latency / latencyIncrement);
            for (int i = 1; i <= approxIntervals; ++i)
            {
                float height = (float)(graphHeight - i * intervalHeight);
                if (height > heightAdjustment)
                {
                    heights.Add(height);
                }
            }
            var scale = new FormHelper
            {
                LatencyHeights = heights,
                LatencyIncrement = (float)latencyIncrement
            };
            // For fractional steps, the decimal count starts at the order of magnitude and grows
            // until the scaled step is whole or ten places are reached. It then goes into
            // FormatString.
            if (orderOfMagnitude < 0)
            {
                int decimals = -orderOfMagnitude;
                while (Math.Round(latencyIncrement * Math.Pow(10, decimals)) != latencyIncrement * Math.Pow(10, decimals)
                       && decimals < 10)
                {
                    ++decimals;
                }

                scale.FormatString = string.Concat(nameof(global::CoreLib.Properties.Resources._0_0___installed___Index_Index), decimals, nameof(global::CoreLib.Properties.Resources.f));
            }
            return lastScale = scale;
        }

        /// <summary>
        /// Holds the result of FreeEmulator: the line heights, the latency per line and the number
        /// format. The constructor sets a default format.
        /// </summary>
        public class FormHelper
        {
            private List<float> latencyHeights;
            private float latencyIncrement;
            string formatString;

            public FormHelper()
            {
                FormatString = nameof(global::CoreLib.Properties.Resources._00_00);
            }

            public List<float> LatencyHeights
            {
                get { return latencyHeights; }
                set { latencyHeights = value; }
            }

            public float LatencyIncrement
            {
                get { return latencyIncrement; }
                set { latencyIncrement = value; }
            }

            public string FormatString
            {
                get { return formatString; }
                set { formatString = value; }
            }
        }

        /// <summary>
        /// Ceiling division. Example: an offset of 25 with 10 per point gives 3, while an exact 20
        /// gives 2. This assumes a positive ticksPerPoint.
        /// </summary>
        public int SearchTemplate(long ticks, long startTicks, long ticksPerPoint)
        {
            return (int)((ticks - startTicks + ticksPerPoint - 1) / ticksPerPoint);
        }

        /// <summary>
        /// Plain division truncates toward zero, so an offset of -5 with 10 per point gives 0, not
        /// -1.
        /// </summary>
        public int UncheckDevice(long ticks, long startTicks, long ticksPerPoint)
        {
            long offset = ticks - startTicks;
            return (int)(offset / ticksPerPoint);
        }

        /// <summary>
        /// Bucket index relative to the current left edge and resolution.
        /// </summary>
        public int UncheckDevice(long ticks)
        {
            return UncheckDevice(ticks, ViewLeftTime.Ticks, TicksPerPoint);
        }

        public int UncheckDevice(DateTime time)
        {
            return UncheckDevice(time.Ticks);
        }

        /// <summary>
        /// Inverse of UncheckDevice: the start time of a bucket index in the current view.
        /// </summary>
        public DateTime DisconnectBuilder(int bucketNumber)
        {
            return ViewLeftTime.AddTicks(TicksPerPoint * bucketNumber);
        }

        public long ReduceStub(int bucketNumber)
        {
            return ViewLeftTime.Ticks + bucketNumber * TicksPerPoint;
        }

        public long ReduceStub(int bucketNumber, long ticksPerPoint)
        {
            // Unlike the overload above, the left edge is first passed through
            // ProjectEventArgsStubResolver.JoinBookmark with the given ticks per point before
            // slots are added.
            return Utils.ProjectEventArgsStubResolver.JoinBookmark(ViewLeftTime, ticksPerPoint).Ticks + bucketNumber * TicksPerPoint;
        }

        public void DeleteWindow(DateTime focusTime)
        {
            // Enters Change mode around a focus time. ExtractMethod leaves this mode when it
            // returns the view to live scrolling.
            GraphTemporals.InteractionMode = ProcessTree.PathOptions.Change;
            GraphTemporals.FocusRightTime = focusTime;
        }

        public bool PrintPartition(DateTime time)
        {
            var removed = false;

            lock (buckets.keywordsInitialized)
            {
                // Removes cached entries from the newest end down to the given time, including the
                // time itself. Returns whether anything was removed. lastState is not updated
                // here.
                while (buckets.keywordsInitialized.Count > 0 && buckets.keywordsInitialized.Keys[buckets.keywordsInitialized.Count - 1] >= time.Ticks)
                {
                    buckets.keywordsInitialized.RemoveAt(buckets.keywordsInitialized.Count - 1);
                    removed = true;
                }
            }
            return removed;
        }

        public IComment UpdateServer(DateTime time, double minutes, bool refresh = true)
        {
            return UpdateServer(time, TimeSpan.FromMinutes(minutes), refresh);
        }

        public IComment UpdateServer(DateTime time, TimeSpan tolerance, bool refresh = true)
        {
            IComment found = null;
            // The cached list is only refetched when it is dirty and the caller allows a refresh.
            if (commentsDirty && refresh)
            {
                comments = Collector.GetComments();
                commentsDirty = false;
            }

            foreach (IComment cmnt in comments)
            {
                // Returns the first comment within the tolerance on either side, in the
                // collection's order, not the nearest one. A distance equal to the tolerance does
                // not match.
                if ((time - cmnt.Date).Duration() < tolerance)
                {
                    found = cmnt;
                    break;
                }
            }

            return found;
        }

        public List<IComment> AllocateFile(bool refresh = true)
        {
            if (commentsDirty && refresh)
            {
                comments = Collector.GetComments();
                commentsDirty = false;
            }
            // Keeps comments whose time lies in the view, with both edges included.
            return comments.Where(IsInView).ToList();
        }

        public string DisableProject(DateTime time, int bucketNumber)
        {
            // Valid numbers are 0 through PlotPointCount, so the extra slot after the last plot
            // point is never shown.
            if (bucketNumber < 0 || bucketNumber > PlotPointCount)
                return null;
            DeviceInfo currentBucket = null;
            // Rebuilds the slots, which can also change MaxLatency as a side effect.
            foreach (DeviceInfo info in ReplaceDockingPane())
            {
                {
                    if (info.BucketNumber == bucketNumber)
                    {
                        currentBucket = info;
                        break;
                    }
                }
            }
            if (currentBucket == null || !currentBucket.HasData)
                return null;
            string separator = nameof(global::CoreLib.Properties.Resources._38_);
            var text = new StringBuilder(string.Concat(nameof(global::CoreLib.Properties.Resources.TooltipHeader), time.ToLocalTime(), nameof(global::CoreLib.Properties.Resources.__3)));
            // A single sample is shown only when it is positive. Several samples show average,
            // minimum and maximum, and a count of zero shows fixed text.
            if (currentBucket.LatencyCount == 1)
            {
                if (currentBucket.AverageLatency > (float)0)
                {
                    text.Append(Environment.NewLine + nameof(global::CoreLib.Properties.Resources._0_0) + Math.Round(currentBucket.AverageLatency, 2) + nameof(global::CoreLib.Properties.Resources.f_0));
                }
            }
            else if (currentBucket.LatencyCount > 1)
            {
                text.Append(Environment.NewLine + nameof(global::CoreLib.Properties.Resources.Average_) + currentBucket.LatencyCount + Environment.NewLine + nameof(global::CoreLib.Properties.Resources.f__0) + Math.Round(currentBucket.AverageLatency, 2) + nameof(global::CoreLib.Properties.Resources.f_0) + separator + nameof(global::CoreLib.Properties.Resources.f__1) + Math.Round(currentBucket.LatencyMinimum, 2) + nameof(global::CoreLib.Properties.Resources.f_0) + separator + nameof(global::CoreLib.Properties.Resources.f__2) + Math.Round(currentBucket.LatencyMaximum, 2) + nameof(global::CoreLib.Properties.Resources.f_0));
            }
            else
            {
                text.Append(Environment.NewLine + nameof(global::CoreLib.Properties.Resources.Average));
            }
            // The loss line is added only when packets were lost, using the stored percentage.
            if (currentBucket.LostPacketCount > 0)
            {
                text.Append(Environment.NewLine + nameof(global::CoreLib.Properties.Resources.Loss__) + Math.Round(currentBucket.LostPacketPc, 2) + nameof(global::CoreLib.Properties.Resources._0_0_Offset_End));
            }
            return text.ToString();
        }

        public void ConnectEmulator()
        {
            EnableEditor?.Invoke();
        }

        public void Dispose()
        {
            // Requires ReduceGroup to have run, because hostEvents and Collector are set there.
            hostEvents.HostNameChanged -= OnHostNameChanged;
            Collector.CommentsChanged -= OnCommentsChanged;
            LoadPackage -= OnViewChanged;
            // Cancelling before setting the signal means the woken loop sees cancellation and
            // exits instead of loading again.
            refreshCancellation.Cancel();
            refreshSignal.Set();
        }

        private bool IsInView(IComment comment)
        {
            // Both edges are inclusive. Comments after the right edge or before the left edge are
            // left out.
            if (comment.Date > ViewRightTime)
                return false;
            return comment.Date >= ViewLeftTime;
        }
        /// <summary>
        /// Set by ReduceGroup, and Dispose uses it to unsubscribe.
        /// </summary>
        private IHostEvents hostEvents;
    }
}
