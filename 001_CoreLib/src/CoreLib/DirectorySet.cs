/*
 * Runs one trace collector session: it keeps the session's sample sets, hosts and comments in
 * memory, passes them to a swappable persistence manager, and either drives traces locally through
 * a ReferenceScope and PluginInvoker or, in Magneto mode, posts Start, Pause, Close and settings
 * messages on a dataflow block. A session is first made ready by UncheckDevice (which sets a
 * target host) or DisconnectBuilder (which imports a persisted session); both move it from
 * Uninitialized to Paused, after which Start, Pause and Close move it between states and raise
 * status events. Samples that arrive are persisted and later rolled into fixed-size time buckets
 * by InsertBuilder. GetTraceStatsByHostIDs and GetDataPointBuckets read from those buckets where
 * they cover the request and from raw samples elsewhere. The class also re-resolves the target
 * host name on a five-minute one-shot timer while dynamic DNS is in Auto, and exports samples as
 * CSV or as a trace file.
 */
using System;
using System.Net;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Net.Sockets;
using Remoting;
using Seldevel.Model;
using Seldevel.Controller;
using Seldevel.PacketGenerator;
using MagHubShared.SessionSyncState;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using System.Threading.Tasks.Dataflow;

namespace CoreLib
{
    /// <summary>
    /// The collector session type as served over the remoting transport; CollectorProxy is
    /// registered as its surrogate type.
    /// </summary>
    [HasSurrogateType(typeof(CollectorProxy))]
    public class DirectorySet : RemotableService, ICollector
    {
        /// <summary>
        /// Shared size of 100, used as the initial capacity of LoadedSamples, as the number of
        /// recent samples DisconnectBuilder loads, and as the page size of DeleteWindow.
        /// </summary>
        public const int StatusMessageQueueSize = 100;
        /// <summary>
        /// Factor for choosing between raw and aggregated data in GetDataPointBuckets. With
        /// 60-second buckets and 20 seconds per point, 40 s is below 60 s, so raw samples are used;
        /// at 30 seconds per point, 60 s is not below 60 s, so stored buckets are used.
        /// </summary>
        private static double _cpuTimeMultiplier = 2d;
        private ToolboxScope controller;
        private PluginInvoker collectorsSet;
        /// <summary>
        /// Starts as a MethodConverter with a generated session ID. The constructor may override
        /// the IDs, LoadPackage swaps it, and ViewConfig sets it to null when the session is
        /// deleted, which is why several members test it for null first.
        /// </summary>
        private ToolboxQueue persistenceManager = new MethodConverter() { SessionID = ImageTree.JoinBookmark() };
        private readonly CollectorSettings settings = new CollectorSettings();
        /// <summary>
        /// Passed to RouteBuilder. It is cancelled by Close outside Magneto mode and by Dispose;
        /// its registrations dispose the DNS retry timer, and OnRetryTimer checks it before
        /// re-arming.
        /// </summary>
        private System.Threading.CancellationTokenSource cancelTokenSource = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// The most recent samples. DisconnectBuilder fills it on import, and the same list
        /// instance is handed to RouteBuilder in the constructor.
        /// </summary>
        public readonly List<ImageInfo> LoadedSamples = new List<ImageInfo>(StatusMessageQueueSize);
        /// <summary>
        /// Open load requests. EnsureSampleRangeLoaded prunes it and appends to it under a lock on
        /// the list itself.
        /// </summary>
        public List<WindowHelper> LoadRequests = new List<WindowHelper>();
        private List<ActionStack> _actionStacks = new List<ActionStack>();
        /// <summary>
        /// Records the time range and bucket size already aggregated; its HideDevice flag marks
        /// that such a range exists. The same object serves as the lock for CheckAspect and as the
        /// Monitor that keeps InsertBuilder to one run at a time.
        /// </summary>
        private readonly MenuItemQueue _aggregationQueue = new MenuItemQueue();
        /// <summary>
        /// Loaded lazily by the EnableEditor property under _statLock and cached from then on.
        /// </summary>
        private AssemblySet _aggregateStore;
        private TimeSpan _traceInterval;
        public System.TimeSpan TraceInterval
        {
            get { return _traceInterval; }
            set { this._traceInterval = value; }
        }
        /// <summary>
        /// Signal posted with true in Sentinel mode when a stored host changes, when the
        /// persistence manager raises EnableEditor, and when a comment changes. Because it is a
        /// BroadcastBlock, consumers see only the latest value, so a burst of posts collapses into
        /// one pending signal; Dispose completes it.
        /// </summary>
        public readonly BroadcastBlock<Boolean> CollectorStateBlock = new BroadcastBlock<Boolean>(null, new DataflowBlockOptions() { BoundedCapacity = 1 });
        /// <summary>
        /// Created only by AllocateFile. The Magneto-mode paths in Start, Pause, PauseAsync,
        /// SetConfiguration and SetTraceInterval post to it without a null check, so AllocateFile
        /// has to be called before any of them.
        /// </summary>
        private BufferBlock<IMagnetoMessageForSession> _magnetoMessageRoute;
        public readonly Seldevel.Controller.CollectorMode CollectorMode;
        /// <summary>
        /// One-shot re-resolve timer created by ReResolveTarget. It is disposed when the DNS mode
        /// is set to Off, when the cancel token fires, and on each tick before it is re-armed.
        /// </summary>
        private System.Threading.Timer OpenStoreRetryTimer;

        /// <summary>
        /// In Magneto mode the constructor creates no RouteBuilder and stores no collectorsSet, so
        /// both stay null. Only the non-Magneto branches use them. A null sessionID keeps the
        /// generated ID, and a hubSessionID of 0 keeps the manager's current value.
        /// </summary>
        public DirectorySet(ToolboxScope controller, PluginInvoker collectorsSet, IServerTransport transport, Seldevel.Controller.CollectorMode collectorMode, string sessionID = null, long hubSessionID = 0L)
            : base(transport, StreamEventArgs.HideDevice(60608), false)
        {
            this.CollectorMode = collectorMode;
            if (sessionID != null)
            {
                this.persistenceManager.SessionID = sessionID;
            }
            if (hubSessionID != 0L)
            {
                this.persistenceManager.HubSessionID = hubSessionID;
            }
            this.controller = controller;
            // CollectorID has to be set before the ReferenceScope below is built, because the
            // scope receives it and registration uses it.
            this.CollectorID = this.ContractID;
            // Persists hosts when their name resolves, forwards newly created hosts, and persists
            // hosts on update; see the three handlers below.
            this.Hosts.HostNameChanged += new AssemblyType(this.OnHostNameResolved);
            this.Hosts.HostCreated += new Action<ActionTable>(this.ReduceGroup);
            this.Hosts.HostUpdated += new ViewService(this.PersistHost);
            if (collectorMode != Seldevel.Controller.CollectorMode.Magneto)
            {
                // RouteBuilder is given delegates rather than values for the trace interval,
                // status and settings, so later changes through SetTraceInterval, Start and
                // SetConfiguration are read live.
                this.RouteBuilder = new ReferenceScope(this.Entities, this.Hosts, this.LoadedSamples, collectorsSet, this.CollectorID, this.HideProcess, new Func<TimeSpan>(this.GetTraceInterval), new Func<Seldevel.Controller.CollectorStatus>(this.GetStatus), new Func<CollectorSettings>(this.ViewVector), this.cancelTokenSource.Token);
                this.RouteBuilder.JoinBookmark += new EventHandler<OutlineSerializer>(this.SplitResource);
                this.RouteBuilder.HideDevice += new Action<Exception>(this.CloneMenu);
                this.RouteBuilder.atk += new MenuScope(this.OnNextTraceStarted);
                this.RouteBuilder.atl += new PcitureFactory(this.DisposeLine);
                this.RouteBuilder.EnableEditor += new IconLayout(this.ReplaceDisk);
                this.collectorsSet = collectorsSet;
                // Packet responses are routed to RebuildDockingPane, and engine exceptions to
                // ShowNotice, which shows only the message.
                collectorsSet.RegisterCollector(this.CollectorID, new StoreFactory() { PacketResponseCallback = new Action<PacketInformation>(this.RebuildDockingPane), EngineContextExceptionCallback = new Action<Exception>(this.ShowNotice) });
            }
        }

        public ReferenceScope RouteBuilder { get; private set; }

        public DateTime StoppedAt { get; set; }

        public bool RequiresImportToStart { get; set; }

        public Seldevel.Controller.CollectorSettings JoinBookmark
        {
            get { return this.settings; }
        }

        public DiskAttribute AggregateRequests { get; set; }

        /// <summary>
        /// Built lazily from AggregateRequests using the persistence manager's DbID, so
        /// AggregateRequests must be set before the first read. The lock on _statLock keeps two
        /// callers from loading it twice.
        /// </summary>
        public AssemblySet EnableEditor
        {
            get
            {
                lock (this._statLock)
                {
                    if (this._aggregateStore == null)
                    {
                        this._aggregateStore = this.AggregateRequests.LoadPackage(this.UnregisterServer.DbID);
                    }
                    return this._aggregateStore;
                }
            }
        }

        public bool EntireDataAggregationRequired { get; set; }

        public ToolboxQueue UnregisterServer
        {
            get { return this.persistenceManager; }
        }

        public string SentinelID { get; set; }

        public long HubSentinelID { get; set; }

        public DateTime FirstStartedAt { get; set; }

        public Seldevel.Controller.CollectorStatus Status { get; set; }

        public Seldevel.Controller.CollectorStatus GetStatus()
        {
            return this.Status;
        }

        public Task<Seldevel.Controller.CollectorStatus> GetStatusAsync()
        {
            return Task.FromResult(this.GetStatus());
        }

        public System.Threading.Tasks.Task<System.TimeSpan> GetTraceIntervalAsync()
        {
            return System.Threading.Tasks.Task.FromResult(this.TraceInterval);
        }
        public System.TimeSpan GetTraceInterval()
        {
            return this.TraceInterval;
        }

        public void PrintIcon(System.Exception ex)
        {
            // Forwards an exception to UpdateAction subscribers, if there are any.
            if (this.UpdateAction == null) return;
            this.UpdateAction(ex);
        }

        /// <summary>
        /// Handler for RouteBuilder.EnableEditor. It ignores both arguments and raises
        /// FirstTraceComplete every time the route builder raises that event.
        /// </summary>
        private void ReplaceDisk(OutlineSerializer entity, bool isNewSample)
        {
            FirstTraceComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised after each completed trace; handlers waiting for the first one remove themselves.
        /// </summary>
        public event EventHandler FirstTraceComplete;

        /// <summary>
        /// True once the hub has given the session its ID.
        /// </summary>
        public bool ProcessUnitDevice => OrderXmlFile != 0L;

        public Seldevel.Controller.CollectorMode GetCollectorMode() => CollectorMode;


        /// <summary>
        /// Passes only the exception's message to the UI notice handler; the exception itself is
        /// not forwarded.
        /// </summary>
        private void ShowNotice(Exception ex)
        {
            if (this.UINotice == null) return;
            this.UINotice(ex.Message);
        }

        /// <summary>
        /// A refusal text is shown only when the packet timed out or was not participating. Every
        /// packet, including those, is still passed to RouteBuilder.CopyPage.
        /// </summary>
        private void RebuildDockingPane(PacketInformation packetInformation)
        {
            if (packetInformation.IsTimeoutOrNotParticipating)
            {
                if (packetInformation.RefusedMessage != null)
                {
                    this.UINotice?.Invoke(packetInformation.RefusedMessage);
                }
            }

            this.RouteBuilder.CopyPage(packetInformation);
        }

        /// <summary>
        /// Shows the message and reports whether any UINotice handler received it; returns false
        /// when none is attached.
        /// </summary>
        public bool CheckDirectory(string message)
        {
            if (UINotice != null)
            {
                UINotice(message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Forwards a newly created host to ExtractMethod subscribers together with this collector.
        /// </summary>
        private void ReduceGroup(ActionTable host)
        {
            if (this.ExtractMethod == null)
            {
                return;
            }
            this.ExtractMethod(this, host);
        }

        /// <summary>
        /// Only hosts that already have a database ID (DbID above 0) are written back; hosts not
        /// yet stored are skipped here. In Sentinel mode any update also signals
        /// CollectorStateBlock.
        /// </summary>
        private void PersistHost(ActionTable host, Int64 parameterType)
        {
            if (host.DbID > 0)
            {
                this.persistenceManager.RebuildDockingPane(host);
            }

            if (this.CollectorMode == Seldevel.Controller.CollectorMode.Sentinel)
            {
                DataflowBlock.Post(CollectorStateBlock, true);
            }
        }

        /// <summary>
        /// Applies only to notices for this session's ID. A SessionDeleted notice drops the
        /// persistence manager; the check and the drop run under a lock on the manager object.
        /// </summary>
        public void ViewConfig(Seldevel.Persistence.ISessionPersistenceUpdateArgs args)
        {
            if (this.persistenceManager != null)
            {
                lock (this.persistenceManager)
                {
                    if (this.persistenceManager.SessionID != args.SessionID)
                    {
                        return;
                    }

                    if (args.UpdateType == Seldevel.Persistence.SessionPersistenceUpdateType.SessionDeleted)
                    {
                        this.persistenceManager = null;
                    }
                }
            }
        }
        private readonly Dictionary<int, bool> _hostHasAlert = new Dictionary<int, bool>();
        /// <summary>
        /// Hosts with no stored flag report false.
        /// </summary>
        public bool HostHasAlert(int hostID)
        {
            var hasAlert = false;
            var success = this._hostHasAlert.TryGetValue(hostID, out hasAlert);
            return hasAlert;
        }
        /// <summary>
        /// Stores the flag and raises HostHasAlertChanged only when it is new or different. The
        /// first call for a host raises the event even when hasAlert is false; repeating the same
        /// value raises nothing.
        /// </summary>
        public void SetHostHasAlert(int hostID, bool hasAlert)
        {
            bool hasAlertStored;
            if (!this._hostHasAlert.TryGetValue(hostID, out hasAlertStored) || hasAlertStored != hasAlert)
            {
                this._hostHasAlert[hostID] = hasAlert;

                this.HostHasAlertChanged?.Invoke(new Seldevel.Controller.HostHasAlertChangedArgs() { HostID = hostID, HasAlert = hasAlert });
            }
        }
        private Dictionary<int, BuilderCollection> _hostEvents = new Dictionary<int, BuilderCollection>();
        /// <summary>
        /// Per-host event holders are created on first request with this collector's transport and
        /// are cached until Dispose disposes and clears them all.
        /// </summary>
        public IHostEvents GetHostEvents(int hostID)
        {
            BuilderCollection events;
            var exists = this._hostEvents.TryGetValue(hostID, out events);
            if (events == null)
            {
                events = new BuilderCollection(hostID, this.Transport);
                this._hostEvents[hostID] = events;
            }
            return events;
        }

        /// <summary>
        /// Writes the renamed host back if it is stored. It then stamps the notice with this
        /// collector's ID and notifies that host's subscribers before the collector-wide
        /// HostNameChanged event.
        /// </summary>
        private void OnHostNameResolved(Seldevel.Model.IHostNameResolutionArgs notice)
        {
            var osh = (ActionTable)this.GetHost(notice.HostID);
            if (osh.DbID > 0)
            {
                this.persistenceManager.RebuildDockingPane(osh);
            }
            notice.CollectorID = this.CollectorID;
            BuilderCollection subs;
            if (this._hostEvents.TryGetValue(notice.HostID, out subs))
            {
                subs.UnregisterServer(notice);
            }
            this.HostNameChanged?.Invoke(notice);
        }

        /// <summary>
        /// Handler for per-hop trace events from RouteBuilder. Each event goes to the host's own
        /// subscribers and to TraceHopEvent, and DeployConfig fires only for events that end a
        /// trace. Exceptions from any handler are passed to UpdateAction.
        /// </summary>
        public void DisposeLine(Seldevel.Model.ITraceEventArgs args)
        {
            try
            {
                args.CollectorID = this.CollectorID;
                BuilderCollection subs;
                if (this._hostEvents.TryGetValue(args.HostID, out subs))
                {
                    subs.EnableEditor(args);
                }

                this.TraceHopEvent?.Invoke(args);
                if (args.TraceComplete)
                {
                    this.DeployConfig?.Invoke(args);
                }
            }
            catch (Exception ex)
            {
                this.UpdateAction(ex);
            }
        }

        /// <summary>
        /// Attached to the persistence manager by LoadPackage. In Sentinel mode it signals
        /// CollectorStateBlock when the manager reports a sample.
        /// </summary>
        private void CheckSymbol(OutlineSerializer dbe)
        {
            if (this.CollectorMode == Seldevel.Controller.CollectorMode.Sentinel)
            {
                var r = DataflowBlock.Post(CollectorStateBlock, true);
            }
        }

        /// <summary>
        /// Attached to the persistence manager's JoinBookmark event by LoadPackage; it passes this
        /// collector to controller.ConnectStream.
        /// </summary>
        private void BatchBuildImage()
        {
            this.controller.ConnectStream(this);
        }

        /// <summary>
        /// Folds the samples into one bucket for one host: sent, lost and non-participating counts,
        /// running average, minimum and maximum latency, and mean jitter. Jitter is the average
        /// absolute change between consecutive usable latencies. When entities is an ArraySegment,
        /// the sample just before the segment seeds the previous value, so the first sample in the
        /// bucket still adds a jitter term.
        /// </summary>
        private QueueService BuildAggregate(IEnumerable<OutlineSerializer> entities, ActionTable host, DateTime timestamp)
        {
            var at = new QueueService(timestamp) { HostDbID = host.DbID };

            // -1 marks that there is no previous latency yet; previousCount counts the usable
            // latencies, including the seed from before the segment.
            float prev = -1;
            int previousCount = 0;
            double jitterTotalMs = 0;
            if (entities is ArraySegment<OutlineSerializer>)
            {
                var arr = (ArraySegment<OutlineSerializer>)entities;
                if (arr.Offset > 0)
                {
                    // Get the N - 1 event, for use by the jitter calculation
                    if (!arr.Array[arr.Offset - 1].TryGetHostLatency(host, out prev))
                    {
                        prev = -1;
                    }
                    if (prev >= 0)
                    {
                        previousCount++;
                    }
                }
            }

            foreach (var dbe in entities)
            {
                float ae;
                if (!dbe.TryGetHostLatency(host, out ae))
                {
                    // A sample with no latency for this host falls into the
                    // DialogHelper.currentData case of the classification below.
                    ae = DialogHelper.currentData;
                }

                at.HasStartStop |= dbe.IsStartTrace;

                // Only non-negative values are real latencies; negative values are markers,
                // classified below as lost or as not participating.
                if (ae >= 0)
                {
                    at.SentCount++;
                    // Running mean that uses at.HideDevice as the count including the new value.
                    // With HideDevice at 3, a previous average of 10 and a new latency of 16, the
                    // result is (10 × 2 + 16) / 3 = 12.
                    at.LatencyAverage = (at.LatencyAverage * (at.HideDevice - 1) + ae) / at.HideDevice;

                    // -1 means no minimum or maximum has been set yet, so the first real latency
                    // sets both.
                    if (at.LatencyMaximum == -1 || at.LatencyMaximum < ae)
                    {
                        at.LatencyMaximum = ae;
                    }
                    if (at.LatencyMinimum == -1 || at.LatencyMinimum > ae)
                    {
                        at.LatencyMinimum = ae;
                    }

                    previousCount++;

                    // For calculation of jitter
                    if (!DialogHelper.LoadPackage(prev))
                    {
                        jitterTotalMs += Math.Abs(prev - ae);
                    }
                }
                else if (DialogHelper.JoinBookmark(ae))
                {
                    at.SentCount++;
                    at.LostCount++;
                }
                else if (DialogHelper.OrderXmlFile(ae))
                {
                    at.HasNonParticipating = true;
                }

                // prev moves forward on every sample, marker values included, so the next jitter
                // term is measured against whatever came just before it.
                prev = ae;
            }
            // With fewer than two usable values there is no difference to average, so jitter is 0.
            if (previousCount > 0)
            {
                var jitterCount = previousCount - 1;
                if (jitterCount > 0)
                {
                    at.Jitter = Convert.ToSingle(jitterTotalMs / jitterCount);
                }
                else
                {
                    at.Jitter = 0;
                }
            }
            else
            {
                at.Jitter = 0;
            }

            return at;
        }

        /// <summary>
        /// Merges an outside aggregation record into _aggregationQueue while holding the same lock
        /// object InsertBuilder uses.
        /// </summary>
        public void CheckAspect(MenuItemQueue aq)
        {
            lock (_aggregationQueue)
            {
                _aggregationQueue.JoinBookmark(aq);
            }
        }

        /// <summary>
        /// Lock that guards only the lazy load of _aggregateStore.
        /// </summary>
        private readonly object _statLock = new object();

        /// <summary>
        /// Rolls persisted, complete samples into buckets of settings.AggregationBucketSize. It
        /// covers every bucket that is not yet aggregated and stops one bucket short of the latest,
        /// which is still filling. Calls made while another run holds _aggregationQueue return at
        /// once instead of waiting. Every early return inside the try still releases the Monitor in
        /// finally.
        /// </summary>
        public void InsertBuilder(ProgressInfo pi = null)
        {
            if (this.AggregateRequests == null)
            {
                return;
            }

            if (!Monitor.TryEnter(this._aggregationQueue))
            {
                return;
            }

            try
            {
                if (pi != null)
                {
                    pi.UpdateProgress(0, "Preparing...");
                }

                // On the first run in this instance, the aggregated range already stored in the
                // database is loaded into _aggregationQueue.
                if (_aggregationQueue.HideDevice == false)
                {
                    //-- First time aggregation has run. Get what has already been aggregated from the database.
                    var aggInfo = this.AggregateRequests.EnableEditor(this.UnregisterServer.DbID);
                    if (aggInfo != null)
                    {
                        _aggregationQueue.JoinBookmark(aggInfo);
                    }
                }

                var d = this.settings.AggregationBucketSize;

                // If the bucket size has changed since the stored aggregation, the stored
                // aggregate is deleted and the flag is cleared, so the whole session is rebuilt at
                // the new size.
                if (_aggregationQueue.HideDevice)
                {
                    if (_aggregationQueue.BucketSize != d)
                    {
                        this.AggregateRequests.HideDevice(this.UnregisterServer.DbID);
                        _aggregationQueue.HideDevice = false;
                    }
                }

                // First bucket boundary of the session, computed from FirstStartedAt and the
                // bucket size by Utils.ProjectEventArgsStubResolver.JoinBookmark.
                var startStat = Utils.ProjectEventArgsStubResolver.JoinBookmark(this.FirstStartedAt, d);
                var aggStart = startStat;

                if (Status == CollectorStatus.Closed) //Collector has been closed while preparing.
                {
                    return;
                }

                lock (this.Entities)
                {
                    //Find first unaggregated sample
                    var traceStartIndex = 0;
                    // Resumes the scan near the end of the aggregated range. A miss gives the
                    // bitwise complement of the insertion point, and one step back keeps the
                    // sample that straddles the boundary.
                    if (_aggregationQueue.HideDevice)
                    {
                        traceStartIndex = this.Entities.SampleSets.BinarySearch(_aggregationQueue.AggregationEnd);
                        if (traceStartIndex < 0)
                        {
                            traceStartIndex = ~traceStartIndex;
                            if (traceStartIndex > 0) { traceStartIndex--; }
                        }
                    }

                    for (int i = traceStartIndex; i < this.Entities.SampleSets.Count; i++)
                    {
                        var smpset = this.Entities.SampleSets.CleanMemory[i];
                        // Scanning stops at the first sample that is incomplete or not yet stored
                        // (DbID 0). Aggregation reads from the database, so later samples could
                        // not be included anyway.
                        if (!smpset.IsComplete || smpset.DbID == 0)
                        {
                            break;
                        }

                        if (smpset.TraceDatime > aggStart)
                        {
                            aggStart = smpset.TraceDatime;
                        }
                    }

                    // Cover fractions of current time period.
                    aggStart = Utils.ProjectEventArgsStubResolver.JoinBookmark(aggStart, d) - d;
                }


                // A negative span means not even one complete bucket exists yet.
                if (aggStart - startStat < TimeSpan.Zero)
                {
                    return;
                }

                DateTime[] aggTimes;
                // With no prior aggregate, every bucket from startStat to aggStart is listed in
                // ascending order. For example, 10:00 to 10:05 with one-minute buckets gives six
                // slots, 10:00 through 10:05.
                if (!_aggregationQueue.HideDevice)
                {
                    var dif = aggStart - startStat;
                    aggTimes = new DateTime[(int)(dif.TotalSeconds / d.TotalSeconds) + 1];
                    var atIndex = 0;
                    var at = startStat;
                    while (at <= aggStart)
                    {
                        aggTimes[atIndex++] = at;
                        at = at + d;
                    }
                }
                else
                {
                    // With a prior aggregate, only the gaps before AggregationStart and after
                    // AggregationEnd are listed. The HashSet removes duplicates, and the sort puts
                    // the newest bucket first.
                    var nn = new HashSet<DateTime>();
                    if (startStat < _aggregationQueue.AggregationStart)
                    {
                        var st = startStat;
                        while (st < _aggregationQueue.AggregationStart)
                        {
                            nn.Add(st);
                            st = st + d;
                        }
                    }

                    if (aggStart > _aggregationQueue.AggregationEnd)
                    {
                        var en = _aggregationQueue.AggregationEnd + d;
                        while (en <= aggStart)
                        {
                            nn.Add(en);
                            en = en + d;
                        }
                    }
                    aggTimes = nn.ToArray();
                    Array.Sort(aggTimes, Comparer<DateTime>.Create((a, b) => b.CompareTo(a)));
                }

                var aggCount = (int)aggTimes.GetLength(0);
                if (aggCount == 0)
                {
                    return;
                }

                var options = new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount };

                // Host database IDs taken once before the loop; any host with no data in a bucket
                // is passed to the store as such.
                var hostDbIDs = this.Hosts.GetHostDbIDs();

                var timesAggregated = 0;
                float percentComplete = 0f;
                object progressLocker = new object();

                if (pi != null)
                {
                    pi.TotalOperations = aggCount;
                }

                if (Status == CollectorStatus.Closed) //Collector has been closed while preparing.
                {
                    return;
                }

                // Buckets are processed in parallel, one core each at most. Closing the collector
                // or cancelling the progress object stops the loop at the next bucket.
                var parallelLoopResult = Parallel.ForEach(aggTimes, options, (time, loopState) =>
                {
                    if (Status == CollectorStatus.Closed || (pi != null && pi.CancelTokenSource.IsCancellationRequested))
                    {
                        loopState.Stop();
                        return;
                    }

                    // Array slots left at their default value are skipped.
                    if (time == default(DateTime))
                    {
                        return;
                    }

                    var tc = new DatabaseManager();
                    var bk = time + d;
                    // Raw samples in [time, time + d), read through a fresh DatabaseManager so
                    // that parallel iterations do not share one.
                    var jitterSamples = this.UnregisterServer.SearchStore(tc, this.Hosts, time, bk);

                    if (jitterSamples.Any())
                    {
                        // Collects every distinct host that appears in any route used by the
                        // samples of this bucket, so each gets its own aggregate.
                        var ats = jitterSamples
                       .GroupBy(e => e.HideDevice)
                       .Select(e => e.Key)
                       .SelectMany(e => e.Hosts.GetHosts())
                       .Distinct();
                        List<QueueService> batch = new List<QueueService>();
                        foreach (var host in ats)
                        {
                            var ag = BuildAggregate(jitterSamples, host, time);
                            batch.Add(ag);
                        }

                        var nc = hostDbIDs.Except(ats.Select(e => e.DbID));
                        this.AggregateRequests.UnregisterServer(this.UnregisterServer.DbID, time, d, batch.ToArray(), nc);
                    }

                    // Progress is reported only in steps of at least one percent. With 250
                    // buckets, that is about every third bucket.
                    lock (progressLocker)
                    {
                        timesAggregated++;
                        if ((float)timesAggregated / aggCount - percentComplete >= 0.01)
                        {
                            percentComplete = (float)timesAggregated / aggCount;
                            if (pi != null)
                            {
                                pi.CompletedOperations = timesAggregated;
                                pi.UpdateProgress(percentComplete * 100, "Aggregating");
                            }
                        }
                    }
                });

                // If the run was interrupted, the partial aggregate is deleted and the flag
                // cleared, so the next run starts again from the beginning.
                if (Status == CollectorStatus.Closed || pi?.CancelTokenSource.IsCancellationRequested == true)
                {
                    this.AggregateRequests.HideDevice(this.UnregisterServer.DbID);
                    _aggregationQueue.HideDevice = false;
                    return;
                }

                var times = new DateTime[] { _aggregationQueue.AggregationStart, _aggregationQueue.AggregationEnd };

                // A fresh run's aggTimes is ascending, so First is the earliest bucket. In the
                // gap-filling case it is sorted newest first, so Last is the earliest and First
                // the latest, and each end of the range moves only outward.
                if (!_aggregationQueue.HideDevice)
                {
                    times[0] = aggTimes.First();
                    times[1] = aggTimes.Last();
                }
                else
                {
                    if (aggTimes.Last() < _aggregationQueue.AggregationStart)
                    {
                        times[0] = aggTimes.Last();
                    }
                    if (aggTimes.First() > _aggregationQueue.AggregationEnd)
                    {
                        times[1] = aggTimes.First();
                    }
                }

                _aggregationQueue.JoinBookmark(new MenuItemQueue() { AggregationStart = times[0], AggregationEnd = times[1], BucketSize = d });
            }
            finally
            {
                Monitor.Exit(this._aggregationQueue);
            }
        }

        /// <summary>
        /// Passes a completed sample and its trace-complete ID to the persistence manager. Nothing
        /// is done once the session has been deleted or the collector is closed.
        /// </summary>
        public void CleanMemory(object entity, OutlineSerializer sample, long traceCompleteID)
        {
            if (this.persistenceManager == null)
            {
                return;
            }

            if (Status == CollectorStatus.Closed)
            {
                return;
            }
            persistenceManager.ReplaceDisk(sample, Entities, Hosts, traceCompleteID);
        }

        /// <summary>
        /// Handler for RouteBuilder.JoinBookmark; it persists each new sample. An ad-hoc session
        /// switches to local persistence once its age passes the configured threshold: with a
        /// 30-minute threshold, a session started 31 minutes ago switches on its next sample.
        /// </summary>
        public void SplitResource(object entity, OutlineSerializer isNewSample)
        {
            if (persistenceManager != null)
            {
                persistenceManager.NavigateTreeNode(isNewSample, Entities, Hosts);

                //check to see if we need to convert this session from ad-hoc to persisted.
                if (this.ReplaceDockingPane == Seldevel.Persistence.SessionPersistenceMode.AdHoc)
                {
                    var adHocs = this.controller.SettingStorage.GetServerSettings().AdHocSettings;
                    if (adHocs.PersistAdHocsOverTime)
                    {
                        if ((DateTime.UtcNow - FirstStartedAt) > TimeSpan.FromMinutes(adHocs.PersistTimeThresholdMinutes))
                        {
                            var t = this.SetPersistenceMode(Seldevel.Persistence.SessionPersistenceMode.PersistLocally);
                        }
                    }
                }
            }
        }

        public void SearchClient(ImageInfo entity)
        {
            // The field is read once into a local, so a concurrent ViewConfig that sets it to null
            // cannot take effect between the check and the call.
            var pm = this.persistenceManager;
            if (pm == null)
            {
                return;
            }

            pm.PrintIcon(entity, Entities, Hosts);
        }

        /// <summary>
        /// Returns latency buckets for one host. The stored aggregate is used only when it exists
        /// and the requested detail is not too fine; otherwise NetworkProvider builds the points
        /// from raw samples.
        /// </summary>
        public IDataPointBuckets GetDataPointBuckets(int hostID, DateTime startTime, DateTime endTime, long ticksPerPoint, bool includeJitter)
        {

            // An unset end time throws instead of producing unit numbers measured from
            // DateTime.MinValue.
            if (endTime == DateTime.MinValue)
            { throw new Exception($"Received invalid date: {endTime}"); }

            // Aggregate from raw data when the requested detail is finer than the aggregated level of detail.
            if (!this._aggregationQueue.HideDevice || (ticksPerPoint * _cpuTimeMultiplier < this._aggregationQueue.BucketSize.Ticks))
            {
                return NetworkProvider.HideDevice(this, Entities, hostID, startTime, endTime, ticksPerPoint, includeJitter);
            }
            var host = this.Hosts.GetHostByHostID(hostID);

            var raggs = this.EnableEditor.EnableEditor(host.DbID, startTime, endTime);

            var result = new List<Seldevel.Model.IDataPointBucket>(raggs.Count);

            foreach (var ragg in Utils.OptionsTableStubResolver.HideDevice<IconTree>(raggs))
            {
                // Points are numbered backward from endTime. With endTime 12:00, a bucket at 11:50
                // and five minutes per point, the unit number is 2.
                var u = (endTime - ragg.Timestamp).Ticks / (float)ticksPerPoint;
                var dp = new DatabaseSerializer()
                {
                    UnitNumber = (int)u,
                    Period = this._aggregationQueue.BucketSize.Ticks,
                    IsStartTrace = ragg.HasStartStop,
                    HasNotParticipating = ragg.HasNonParticipating,
                    AverageLatency = ragg.LatencyAverage,
                    FirstLatency = ragg.LatencyAverage,
                    LatencyMinimum = ragg.LatencyMinimum,
                    LatencyMaximum = ragg.LatencyMaximum,
                    LatencyCount = (short)ragg.SentCount,
                    LostPacketCount = (short)ragg.LostCount,
                    Jitter = ragg.Jitter
                };

                result.Add(dp);
            }

            return new PartitionFactory(result);
        }

        public Task<Seldevel.Persistence.SessionPersistenceMode> GetPersistenceModeAsync()
        {
            return Task.FromResult(this.ReplaceDockingPane);
        }
        public Seldevel.Persistence.SessionPersistenceMode GetPersistenceMode()
        {
            return this.ReplaceDockingPane;
        }
        /// <summary>
        /// Reads the mode straight from the persistence manager, so this throws after ViewConfig
        /// has dropped the manager.
        /// </summary>
        public Seldevel.Persistence.SessionPersistenceMode ReplaceDockingPane
        {
            get
            {
                return this.persistenceManager.PersistenceMode;
            }
        }
        /// <summary>
        /// Runs synchronously and returns a completed task. PersistenceModeChanged fires only when
        /// the mode actually changes.
        /// </summary>
        public Task SetPersistenceMode(Seldevel.Persistence.SessionPersistenceMode newMode)
        {

            var pm = this.persistenceManager;

            var oldMode = pm.PersistenceMode;
            if (oldMode != newMode)
            {
                this.persistenceManager.ReduceGroup(newMode);

                PersistenceModeChanged?.Invoke(new Seldevel.Controller.SessionPersistenceModeChangedEventArgs() { OldMode = oldMode, NewMode = newMode });
            }
            return Task.FromResult<object>(null);
        }
        /// <summary>
        /// Reports Auto whenever SolutionScope.HideDevice accepts the controller's effective mode,
        /// whatever the session has stored; otherwise it returns the stored mode.
        /// </summary>
        public Seldevel.Controller.DynamicDnsMode FreeEmulator()
        {
            if (SolutionScope.HideDevice(this.controller.EffectiveMode))
            {
                return Seldevel.Controller.DynamicDnsMode.Auto;
            }
            return this.persistenceManager.DynamicDnsMode;
        }
        /// <summary>
        /// On a real change the new mode is persisted and DynamicDnsModeChanged is raised.
        /// Switching to Auto while running with a host-name target starts an immediate background
        /// re-resolve. Switching to Off disposes the retry timer, so no further re-resolves are
        /// scheduled.
        /// </summary>
        public void SetDynamicDnsMode(Seldevel.Controller.DynamicDnsMode newMode)
        {
            var pm = this.persistenceManager;

            var oldMode = pm.DynamicDnsMode;
            if (oldMode != newMode)
            {
                this.persistenceManager.AddStub(newMode);

                this.DynamicDnsModeChanged?.Invoke(new Seldevel.Controller.SessionDynamicDnsModeChangedEventArgs() { OldMode = oldMode, NewMode = newMode });

                if (Status == Seldevel.Controller.CollectorStatus.Running)
                {
                    if (newMode == Seldevel.Controller.DynamicDnsMode.Auto)
                    {
                        if (DisableProject)
                        {
                            Task.Run(new Action(UpdateBitmap));
                        }
                    }
                }

                if (newMode == Seldevel.Controller.DynamicDnsMode.Off)
                {
                    if (OpenStoreRetryTimer != null)
                    {
                        OpenStoreRetryTimer.Dispose();
                        OpenStoreRetryTimer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Records the request and asks the persistence manager to load [startTime, endTime] plus
        /// extraSamplesBefore earlier samples. Requests whose LoadedTo is earlier than this start
        /// time are discarded first. Nothing happens once the session has been deleted.
        /// </summary>
        public void EnsureSampleRangeLoaded(DateTime startTime, DateTime endTime, int extraSamplesBefore, int maxSamplesToLoad)
        {
            var pm = this.persistenceManager;
            if (pm != null)
            {
                lock (this.LoadRequests)
                {
                    var date = startTime;
                    var oi = this.LoadRequests.RemoveAll(e => e.LoadedTo < date);
                    this.LoadRequests.Add(new WindowHelper() { DateRequested = DateTime.UtcNow, LoadedTo = date });
                }

                pm.QuoteNode(this.Entities, this.Hosts, startTime, endTime, extraSamplesBefore, maxSamplesToLoad);
            }

        }

        /// <summary>
        /// Averages the target host's latency over the window, extended by one sample on each side.
        /// Hop 0 and values rejected by DialogHelper.LoadPackage are not counted. A total of 0,
        /// which includes an empty window, returns 0 rather than dividing.
        /// </summary>
        public float GetTargetHostAverageLatency(DateTime startTime, DateTime endTime)
        {
            this.EnsureSampleRangeLoaded(startTime, endTime, 2, -1);
            var entityIndexStart = this.Entities.SampleSets.BinarySearch(startTime);
            var entityIndexEnd = this.Entities.SampleSets.BinarySearch(endTime);
            // Index trace: with 10 sample sets, a start that would be inserted at 3 becomes 3 and
            // then 2; an end found at index 9 stays at 9. An empty list leaves the end at -1, so
            // the loop does not run.
            if (entityIndexStart < 0)
            {
                entityIndexStart = ~entityIndexStart;
            }
            if (entityIndexStart > 0)
            {
                entityIndexStart--;
            }
            if (entityIndexEnd < 0)
            {
                entityIndexEnd = ~entityIndexEnd;
            }
            if (entityIndexEnd < this.Entities.SampleSets.Count - 1)
            {
                entityIndexEnd++;
            }
            else if (entityIndexEnd == this.Entities.SampleSets.Count)
            {
                entityIndexEnd--;
            }

            float latencyTotal = 0;
            float latencyCount = 0;
            for (int i = entityIndexEnd; i >= entityIndexStart; i--)
            {
                var dbe = this.Entities.SampleSets.CleanMemory[i];
                var dict = new Dictionary<Int64, UInt16>();
                var hop = new UInt16();
                // The hop number for the target host is looked up on each sample's route. When the
                // route does not contain the target, hop stays 0 and the sample is skipped below.
                if (!dict.TryGetValue(dbe.HideDevice.RouteID, out hop))
                {
                    if (dbe.HideDevice.TryGetHopNumber(this.Hosts.TargetHost.HostID, out hop))
                    {
                        if (dbe.HideDevice.IsComplete)
                        {
                            dict.Add(dbe.HideDevice.RouteID, hop);
                        }
                    }
                }
                if (hop != 0)
                {
                    float latency;
                    if (dbe.HostLatencies.TryGetValue(hop, out latency))
                    {
                        if (!DialogHelper.LoadPackage(latency))
                        {
                            latencyTotal += latency;
                            latencyCount++;
                        }
                    }
                }
            }
            if (latencyTotal == 0)
            {
                return 0;
            }
            return latencyTotal / latencyCount;
        }

        /// <summary>
        /// Returns true only when the collector is Paused and a target host is set. Start uses this
        /// as its gate.
        /// </summary>
        public bool SearchTemplate()
        {
            if (this.Status == CollectorStatus.Paused)
            {
                if (this.OrderStub != null)
                {
                    if (this.Status != Seldevel.Controller.CollectorStatus.AdminPaused)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Allowed only before the first start. It installs the target as host 1, using the alias
        /// parsed from hostname, and moves the collector to Paused so that Start can run.
        /// </summary>
        public void UncheckDevice(string hostname, IPAddress ip, string alias)
        {
            if (this.Status != CollectorStatus.Uninitialized)
            {
                throw new Exception("The target host can not be changed once trace is started or restarted.");
            }
            var nh = EditorAttribute.ExtractEditor(hostname);

            var host = new ActionTable(alias, ip, nh.Alias) { HostID = 1 };
            this.Hosts.SetTargetHost(host);
            this.Status = CollectorStatus.Paused;
        }

        /// <summary>
        /// Imports a persisted session: it swaps in the given manager, restores first-start and
        /// stop times, and keeps the latest 100 samples in LoadedSamples. It also loads the last
        /// ten seconds before the stop plus two earlier samples, then leaves the collector Paused.
        /// </summary>
        public void DisconnectBuilder(ToolboxQueue ps)
        {
            if (this.Status != CollectorStatus.Uninitialized)
            {
                throw new Exception("The target host can not be changed once trace is started or restarted.");
            }
            this.LoadPackage(ps);

            this.UnregisterServer.CopyPage(Entities, Hosts, out var firstStarted, out var stoppedAt);
            var entities = this.UnregisterServer.OrderStub(this.Entities, this.Hosts, StatusMessageQueueSize);
            this.LoadedSamples.Clear();
            this.LoadedSamples.AddRange(entities);
            this.UnregisterServer.QuoteNode(this.Entities, this.Hosts, stoppedAt - TimeSpan.FromSeconds(10), stoppedAt, 2, -1);

            this.FirstStartedAt = firstStarted;
            this.StoppedAt = stoppedAt;

            this.Status = Seldevel.Controller.CollectorStatus.Paused;
        }

        /// <summary>
        /// Lazy: routes startingAfter + 1 through limit are produced one by one as the caller
        /// enumerates. Memory is checked before the persistence manager. With startingAfter 5 and
        /// limit 8, routes 6, 7 and 8 are produced. A missing ID throws during enumeration, not
        /// when this is called.
        /// </summary>
        public IEnumerable<ImageInfo> ReduceStub(long startingAfter, long limit)
        {
            for (var sample = startingAfter + 1; sample <= limit; sample++)
            {
                var dbs = this.Entities.Routes.FindRoute(sample);
                if (dbs == null)
                {
                    dbs = this.persistenceManager.DeployConfig(this.Entities, this.Hosts, sample);
                }
                if (dbs == null)
                {
                    throw new Exception($"Unexpected condition - Couldn't find route with ID {sample}.");
                }
                yield return dbs;
            }
        }

        /// <summary>
        /// Pages through stored samples 100 at a time. The next page starts after the last returned
        /// DbID, and an empty page ends the sequence. The Entities lock is held only while a page
        /// is fetched, not while the caller handles the yielded samples.
        /// </summary>
        public IEnumerable<OutlineSerializer> DeleteWindow(long startingAfter, long limit)
        {
            var sampleID = startingAfter + 1;
            while (sampleID <= limit)
            {
                OutlineSerializer[] segment;
                lock (this.Entities)
                {
                    segment = this.persistenceManager.SearchStore(this.Entities, this.Hosts, sampleID, limit, StatusMessageQueueSize)
                        .ToArray();
                }
                if (segment.Length > 0)
                {
                    sampleID = segment.Last().DbID + 1;
                }
                else
                {
                    yield break;
                }
                foreach (var sample in segment)
                {
                    yield return sample;
                }
            }
        }

        /// <summary>
        /// Comments after the given ID, taken from the in-memory comment store.
        /// </summary>
        public IEnumerable<BuilderOptions> PrintPartition(long startingAfter)
        {
            return this.Entities.Comments.ReduceFunction(startingAfter);
        }

        /// <summary>
        /// Snapshot of the latest sample, route, host and comment IDs. Hosts is locked before
        /// Entities so that all four values come from the same moment.
        /// </summary>
        public SentinelSessionSyncState UpdateServer()
        {
            lock (Hosts)
            {
                lock (Entities)
                {
                    var s = new SentinelSessionSyncState();
                    s.LastSampleSetID = Entities.SampleSets.Max(e => e.Value.DbID);
                    s.LastRouteID = Entities.Routes.QueueID;
                    s.LastHostUpdateID = Hosts.LastUpdateNumber;
                    s.LastCommentUpdateID = Entities.Comments.HideDevice;
                    return s;
                }
            }
        }

        /// <summary>
        /// Creates the message block on first call; later calls wrap the same block as an
        /// observable.
        /// </summary>
        public IObservable<IMagnetoMessageForSession> AllocateFile()
        {
            if (_magnetoMessageRoute == null)
            {
                _magnetoMessageRoute = new BufferBlock<IMagnetoMessageForSession>();
            }

            return _magnetoMessageRoute.AsObservable();
        }

        /// <summary>
        /// Checks run in this order: settings are present, the collector is not already running (if
        /// it is, Running is returned with no event), SearchTemplate passes, and no import is
        /// pending. FirstStartedAt is stamped only on the very first start, and that is what sets
        /// FirstTimeStarted in the status event.
        /// </summary>
        public Seldevel.Controller.CollectorStatus Start()
        {

            if (this.settings == null)
            {
                throw new Exception("Collection settings must be loaded before Start().");
            }

            if (this.Status == Seldevel.Controller.CollectorStatus.Running)
            {
                return CollectorStatus.Running;
            }

            if (!this.SearchTemplate())
            {
                if (Status == Seldevel.Controller.CollectorStatus.AdminPaused)
                {
                    throw new Exception("Collector cannot be Started or Restarted while it is Admin-Paused.");
                }
                throw new Exception($"Collector Status {Status} invalid for Start()");
            }

            if (this.RequiresImportToStart)
            {
                throw new Seldevel.Controller.RequiresImportToStartException();
            }

            bool firstStarted = false;
            if (this.FirstStartedAt == default(DateTime))
            {
                this.FirstStartedAt = DateTime.UtcNow;
                firstStarted = true;
            }

            // In Magneto mode the start request goes to the hub as a message instead of a local
            // schedule.
            if (this.CollectorMode == Seldevel.Controller.CollectorMode.Magneto)
            {
                var posted = this._magnetoMessageRoute.Post(new MagHubShared.Messaging.Messages.MagnetoMessages.StartMessage { SentinelID = this.HubSentinelID, SessionID = this.OrderXmlFile });
                this.Status = Seldevel.Controller.CollectorStatus.Running;
            }
            else
            {
                // Status is set to Running before the schedule is built, so the GetStatus delegate
                // held by RouteBuilder already reports Running.
                this.Status = Seldevel.Controller.CollectorStatus.Running;
                this.collectorsSet.ScheduleTrace(this.RouteBuilder.OrderXmlFile(true));
            }

            // With dynamic DNS in Auto and a host-name target, the first re-resolve runs off this
            // thread; this is never done in Magneto mode.
            if (FreeEmulator() == Seldevel.Controller.DynamicDnsMode.Auto)
            {
                if (DisableProject && CollectorMode != Seldevel.Controller.CollectorMode.Magneto)
                {
                    Task.Run(new Action(OpenStore));
                }
            }

            RaiseStatusChanged(Seldevel.Controller.CollectorAction.Started, firstStarted);

            return this.Status;
        }
        /// <summary>
        /// True when OriginalTarget parses to a non-empty host name.
        /// </summary>
        private bool DisableProject
        {
            get
            {
                return !string.IsNullOrEmpty(EditorAttribute.ExtractEditor(this.OriginalTarget).Hostname);
            }
        }

        /// <summary>
        /// Re-resolves the target host name. If none of the returned addresses equals the current
        /// target address, it switches to the first one, keeping only IPv4 or only IPv6 addresses
        /// when the parsed directive asks for one family. Resolver failures are treated as an empty
        /// result. In every case where a host name exists, a new five-minute one-shot timer is then
        /// armed.
        /// </summary>
        private void ReResolveTarget(bool sendCheckLocationPacket)
        {
            var knh = EditorAttribute.ExtractEditor(this.OriginalTarget);

            if (string.IsNullOrEmpty(knh.Hostname))
            {
                return;
            }

            if (sendCheckLocationPacket)
            {
                IPAddress ip = null;
                IEnumerable<IPAddress> ips = new IPAddress[0];
                try
                {
                    ips = this.HideProcess.JoinBookmark(knh.Hostname, AddressFamily.Unspecified);
                }
                catch
                {
                }
                if (knh.IPDirective == MemoryList.currentData)
                {
                    ips = ips.Where(e => e.AddressFamily == AddressFamily.InterNetwork);
                }
                else if (knh.IPDirective == MemoryList.logID)
                {
                    ips = ips.Where(e => e.AddressFamily == AddressFamily.InterNetworkV6);
                }

                // If any resolved address already matches the target, nothing changes. For
                // example, results B and A with current target A leave the target as A, while a
                // single result C moves it to C.
                if (ips.Any())
                {
                    if (!ips.Any(IsTargetAddress))
                    {
                        ip = ips.First();
                    }
                }

                if (ip != null)
                {
                    this.NavigateRegistry(ip, knh);
                }
            }

            var timerDelay = TimeSpan.FromMinutes(5);
            if (this.OpenStoreRetryTimer != null)
            {
                this.OpenStoreRetryTimer.Dispose();
            }
            // One-shot timer: period Infinite. OnRetryTimer re-arms it through ReResolveTarget
            // for as long as the collector runs in Auto mode.
            this.OpenStoreRetryTimer = new System.Threading.Timer(new TimerCallback(OnRetryTimer), null, (long)timerDelay.TotalMilliseconds, System.Threading.Timeout.Infinite);

            // Each call registers another callback on the cancel token, so cancelling disposes
            // whichever timer is current at that moment.
            cancelTokenSource.Token.Register(new Action(DisposeRetryTimer));
        }
        /// <summary>
        /// Moves the target host to the new address and records the change as a comment. Sessions
        /// that have not been persisted throw SessionHasNotBeenPersistedException for the comment;
        /// that is ignored so the address change and the TargetHostChanged event still happen.
        /// </summary>
        public void NavigateRegistry(IPAddress ip, EditorAttribute host)
        {
            var oi = this.OrderStub.IPAddress;
            this.Hosts.SetIPAddress(this.OrderStub, ip);
            try
            {
                var oc = this.UpdateComment(new BuilderOptions(DateTime.UtcNow, string.Format("Target host name, '{0}', resolved to {1} from {2}.", host.Hostname, ip, oi)), Seldevel.Model.CommentAction.Create);
            }
            catch (Seldevel.Persistence.SessionHasNotBeenPersistedException)
            {
            }

            this.TargetHostChanged?.Invoke(new Seldevel.Controller.TargetHostChangedArgs() { CollectorID = this.CollectorID, HostID = this.OrderStub.HostID, IPAddress = this.OrderStub.IPAddress });
        }

        /// <summary>
        /// Attached to the persistence manager's HideDevice event by LoadBuilder's caller,
        /// LoadPackage. It wraps the reported errors as the inner exception: none gives null, one
        /// is used as is, and several become an AggregateException. The host ID lists and the last
        /// complete sample's ID are attached as exception data before ConnectOutline is raised.
        /// </summary>
        private void LoadBuilder(int[] successHostIDs, int[] errorHostIDs, int hostID, Exception[] errors)
        {
            var firstException =
                 errors.Length == 0 ? null
                : errors.Length == 1 ? errors[0]
                : new AggregateException(errors);
            var ex = new Seldevel.Controller.DeletedMissingRouteDataException($"Failed to resolve DNS name from host (HostID = {hostID}.", firstException);
            ex.Data["successHostIDs"] = string.Join(",", successHostIDs);
            ex.Data["errorHostIDs"] = string.Join(",", errorHostIDs);
            ex.Data["hostID"] = hostID.ToString();
            lock (this.Entities)
            {
                ex.Data["e.SampleSets.Current.DbID"] = this.Entities.SampleSets.CleanMemory.LastOrDefault(e => e.IsComplete)?.DbID;
            }
            this.ConnectOutline?.Invoke(ex);

            // The UI notice is shown only for a real host ID above 0; otherwise only
            // ConnectOutline hears about it.
            if (hostID > 0)
            {
                this.UINotice?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Magneto mode tells the hub to close only when this collector is closing on its own.
        /// Other modes unschedule the trace, cancel running work and unregister from the collector
        /// set. After that, both paths stamp StoppedAt, set Closed, raise the events and dispose.
        /// Dispose sees Closed and does not call Close again.
        /// </summary>
        public Seldevel.Controller.CollectorStatus Close(bool allCollectorsClosing)
        {
            if (this.CollectorMode == Seldevel.Controller.CollectorMode.Magneto)
            {
                if (!allCollectorsClosing)
                {
                    var i = this._magnetoMessageRoute?.Post(new MagHubShared.Messaging.Messages.MagnetoMessages.CloseMessage { SentinelID = this.HubSentinelID, SessionID = this.OrderXmlFile });
                    this.UnregisterServer?.CheckDirectory();
                }
            }
            else
            {
                this.collectorsSet.UnscheduleTrace(this.CollectorID);
                this.cancelTokenSource.Cancel();
                //Not waiting for the status to be complete.
                this.collectorsSet.UnregisterCollector(this.CollectorID);
            }

            this.StoppedAt = DateTime.UtcNow;
            this.Status = Seldevel.Controller.CollectorStatus.Closed;
            this.UnregisterServer?.ExtractEditor();
            this.RaiseStatusChanged(Seldevel.Controller.CollectorAction.Closed, false);
            this.QuoteNode?.Invoke(this);
            this.Dispose();
            return this.Status;
        }

        /// <summary>
        /// The Magneto message or the unscheduling is sent before the status is checked, so a call
        /// from another state has already sent it when it throws. Pausing is allowed from Running
        /// or AdminPaused, and either way ends in Paused.
        /// </summary>
        public Seldevel.Controller.CollectorStatus Pause()
        {
            if (this.CollectorMode == Seldevel.Controller.CollectorMode.Magneto)
            {
                var i = this._magnetoMessageRoute.Post(new MagHubShared.Messaging.Messages.MagnetoMessages.PauseMessage { SentinelID = this.HubSentinelID, SessionID = this.OrderXmlFile });
            }
            else
            {
                this.collectorsSet.UnscheduleTrace(this.CollectorID);
            }

            if (this.Status != Seldevel.Controller.CollectorStatus.Running
               && this.Status != Seldevel.Controller.CollectorStatus.AdminPaused)
            {
                throw new Exception($"Collector Status {this.Status} invalid for Pause()");
            }

            this.StoppedAt = DateTime.UtcNow;
            this.Status = Seldevel.Controller.CollectorStatus.Paused;
            this.RaiseStatusChanged(Seldevel.Controller.CollectorAction.Paused, false);
            return this.Status;
        }
        /// <summary>
        /// Same steps as Pause, but in Magneto mode it awaits SendAsync, so it continues only after
        /// the block has accepted or declined the message.
        /// </summary>
        public async Task<Seldevel.Controller.CollectorStatus> PauseAsync()
        {
            if (this.CollectorMode == Seldevel.Controller.CollectorMode.Magneto)
            {
                var res = await this._magnetoMessageRoute.SendAsync(new MagHubShared.Messaging.Messages.MagnetoMessages.PauseMessage { SentinelID = this.HubSentinelID, SessionID = this.OrderXmlFile });
            }
            else
            {
                this.collectorsSet.UnscheduleTrace(this.CollectorID);
            }

            if (this.Status != Seldevel.Controller.CollectorStatus.Running
                && this.Status != Seldevel.Controller.CollectorStatus.AdminPaused)
            {
                throw new Exception($"Collector Status {this.Status} invalid for Pause()");
            }

            this.StoppedAt = DateTime.UtcNow;
            this.Status = Seldevel.Controller.CollectorStatus.Paused;
            this.RaiseStatusChanged(Seldevel.Controller.CollectorAction.Paused, false);
            return this.Status;
        }
        /// <summary>
        /// Disabling pauses a collector first unless it is already paused, then marks it
        /// AdminPaused; Pause throws if the collector is not Running at that point. Enabling always
        /// sets Paused, whatever the previous state was.
        /// </summary>
        public Seldevel.Controller.CollectorStatus AdminAppropriation(bool disable)
        {
            if (disable)
            {
                if (this.Status != Seldevel.Controller.CollectorStatus.AdminPaused && this.Status != Seldevel.Controller.CollectorStatus.Paused)
                {
                    this.Pause();
                }
                this.Status = Seldevel.Controller.CollectorStatus.AdminPaused;
            }
            else
            {
                this.Status = Seldevel.Controller.CollectorStatus.Paused;
            }
            return this.Status;
        }

        /// <summary>
        /// The samples between startTime and endTime (both default: all of them) as a trace file;
        /// a sentinel collector holds the samples its sentinel sent. A limited trial stamps the
        /// file with the CRC of the product key, which a Free-mode import checks.
        /// </summary>
        public async Task<byte[]> GenerateProLiteData(DateTime startTime, DateTime endTime, int maxSampleCount, bool isLimitedTrial)
        {
            // Both dates at their default mean no filter. A default end alone is widened to
            // DateTime.MaxValue, so a set start with a default end exports from the start onward.
            AspectEditor filter = startTime == default(DateTime) && endTime == default(DateTime) ? null
                : new AspectEditor { Start = startTime.Ticks, End = (endTime == default(DateTime) ? DateTime.MaxValue : endTime).Ticks };
            PartitionStack product = EmulatorSite.ProductInfo;
            using (var output = new System.IO.MemoryStream())
            {
                await StoreDictionary.HideDevice(this, output, isLimitedTrial ? product.EnableEditor : null, product.PP2Platform,
                    product.ProductOS.ToString(), product.AboutInfo.ToString(), maxSampleCount, filter);
                return output.ToArray();
            }
        }

        /// <summary>
        /// A focus start equal to DateTime.MinValue ticks means no filter. The stream is written by
        /// DisconnectIcon and decoded as UTF-8.
        /// </summary>
        public string GetCsvString(bool wideFormat, string dateFormat, long focusDateStart, long focusDateEnd)
        {
            var ms = new System.IO.MemoryStream();
            AspectEditor fuw = null;
            if (focusDateStart != DateTime.MinValue.Ticks)
            {
                fuw = new AspectEditor() { Start = focusDateStart, End = focusDateEnd };
            }
            this.DisconnectIcon(ms, wideFormat, dateFormat, fuw);

            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Writes complete samples (at most 500,000) as CSV. The whole write holds the Entities
        /// lock because DeployMethod returns a lazy query over the live sample collection.
        /// </summary>
        public void DisconnectIcon(Stream stream, bool wideFormat = false, string dateFormat = "u", AspectEditor filter = null)
        {

            lock (this.Entities)
            {
                var entities = this.DeployMethod(filter, 500000);

                if (entities.Any())
                {
                    var sb = new SymbolSite();
                    // Columns come from the hosts of the newest sample's route; hosts that appear
                    // only in older routes are not exported.
                    var rt = entities.Last().HideDevice;

                    Func<DateTime, string> fn = null;
                    // "u" writes the universal sortable form as stored, and "G" converts to local
                    // time first. Any other format leaves out the date column.
                    if (dateFormat == "u")
                    {
                        fn = dt => dt.ToString("u");
                    }
                    else if (dateFormat == "G")
                    {
                        fn = dt => dt.ToLocalTime().ToString("G");
                    }

                    // Wide layout: one row per host with one column per sample. Each host's values
                    // are gathered in its own StringBuilder, comma-separated after the first
                    // entry, and written after all samples are read.
                    if (wideFormat)
                    {
                        if (!string.IsNullOrEmpty(dateFormat))
                        {
                            sb.HideDevice(",Traces");
                        }
                        foreach (var h in rt.Hosts)
                        {
                            sb.HideDevice(",");
                            sb.JoinBookmark(h.Key.ToString());
                            sb.JoinBookmark(h.Value.PreferredName);
                            sb.JoinBookmark(Utils.IpAddressExtension.ToStringSafe(h.Value.IPAddress));
                        }
                        sb.HideDevice("\n\r");

                        var hostRows = new Dictionary<ushort, System.Text.StringBuilder>();

                        foreach (var entity in entities)
                        {
                            if (fn != null)
                            {
                                sb.JoinBookmark(fn(entity.TraceDatime));
                            }
                            foreach (var h in rt.Hosts)
                            {
                                System.Text.StringBuilder row;
                                if (!hostRows.TryGetValue(h.Key, out row))
                                {
                                    row = new System.Text.StringBuilder();
                                    hostRows[h.Key] = row;
                                }
                                else
                                {
                                    row.Append(",");
                                }
                                ushort hhop = 0;
                                float csalat;
                                // A host that is not on a sample's route gets the
                                // DialogHelper.currentData value, written with two decimals in
                                // invariant culture.
                                if (entity.HideDevice.TryGetHopNumber(h.Value.HostID, out hhop))
                                {
                                    csalat = entity.HostLatencies[hhop];
                                }
                                else
                                {
                                    csalat = DialogHelper.currentData;
                                }

                                var at = DialogHelper.HideProcess(csalat, 2, "", System.Globalization.CultureInfo.InvariantCulture);
                                row.Append(at);
                            }
                        }

                        foreach (var h in rt.Hosts)
                        {
                            sb.HideDevice(h.Key.ToString());
                            sb.JoinBookmark(hostRows[h.Key].ToString());
                        }
                    }
                    else
                    {
                        sb.HideDevice(",");
                        foreach (var h in rt.Hosts)
                        {
                            sb.HideDevice(",");
                            sb.JoinBookmark(h.Key.ToString());
                            sb.JoinBookmark(h.Value.PreferredName);
                            sb.JoinBookmark(Utils.IpAddressExtension.ToStringSafe(h.Value.IPAddress));
                        }
                        sb.HideDevice("\n\r");

                        foreach (var entity in entities)
                        {
                            sb.HideDevice(",");
                            if (fn != null)
                            {
                                sb.JoinBookmark(fn(entity.TraceDatime));
                            }

                            foreach (var h in rt.Hosts)
                            {
                                ushort hhop = 0;
                                float csalat;
                                if (entity.HideDevice.TryGetHopNumber(h.Value.HostID, out hhop))
                                {
                                    csalat = entity.HostLatencies[hhop];
                                }
                                else
                                {
                                    csalat = DialogHelper.currentData;
                                }

                                var at = DialogHelper.HideProcess(csalat, 2, "", System.Globalization.CultureInfo.InvariantCulture);
                                sb.JoinBookmark(at);
                            }
                        }
                    }
                    sb.EnableEditor(stream);
                }
            }
        }
        /// <summary>
        /// Returns only complete samples, after making sure the range is loaded. With a filter, the
        /// in-memory sequence is cut by time, with the end excluded. SkipWhile and TakeWhile rely
        /// on the samples being in time order. The result is lazy, so it reflects the collection at
        /// the time it is enumerated.
        /// </summary>
        public IEnumerable<OutlineSerializer> DeployMethod(AspectEditor filter, int searchLimit)
        {
            IEnumerable<OutlineSerializer> samplesEnumerable;
            if (filter == null)
            {
                this.EnsureSampleRangeLoaded(this.FirstStartedAt, DateTime.UtcNow, 2, searchLimit);
                samplesEnumerable = this.Entities.SampleSets.CleanMemory;
            }
            else
            {
                var start = new DateTime(filter.Start);
                var end = new DateTime(filter.End);
                this.EnsureSampleRangeLoaded(start, end, 2, searchLimit);
                samplesEnumerable = this.Entities.SampleSets.CleanMemory
                .SkipWhile(e => e.TraceDatime < start)
                .TakeWhile(e => e.TraceDatime < end);
            }
            samplesEnumerable = samplesEnumerable.Where(e => e.IsComplete);
            return samplesEnumerable;
        }

        /// <summary>
        /// Unfiltered variant: it loads from the first start to now and keeps complete samples
        /// only.
        /// </summary>
        public IEnumerable<OutlineSerializer> DeployMethod(int searchLimit)
        {
            this.EnsureSampleRangeLoaded(this.FirstStartedAt, DateTime.UtcNow, 2, searchLimit);
            return this.Entities.SampleSets.CleanMemory.Where(e => e.IsComplete);
        }
        /// <summary>
        /// The collector-aware SearchStore event is raised before the plain StatusChanged event;
        /// both receive the same arguments, carrying the current Status.
        /// </summary>
        private void RaiseStatusChanged(Seldevel.Controller.CollectorAction action, bool firstTimeStarted)
        {
            var ea = new Seldevel.Controller.CollectorStatusEventArgs() { Action = action, CollectorID = this.CollectorID, NewStatus = this.Status, FirstTimeStarted = firstTimeStarted };
            this.SearchStore?.Invoke(ea, this);
            this.StatusChanged?.Invoke(ea);
        }

        public System.Collections.Generic.IList<Seldevel.Model.IComment> GetComments()
        {
            // Deleted comments are left out.
            return this.Entities.Comments.OrderXmlFile<Seldevel.Model.IComment>(e => !e.Deleted);
        }

        /// <summary>
        /// Create uses the date and contents, Update uses the ID and contents, and Delete uses only
        /// the ID. A null result from the comment store means nothing is persisted or raised.
        /// Changes are refused while an import is pending.
        /// </summary>
        public IComment UpdateComment(Seldevel.Model.IComment comment, Seldevel.Model.CommentAction action = Seldevel.Model.CommentAction.Create)
        {
            if (this.RequiresImportToStart)
            {
                throw new Seldevel.Controller.RequiresImportToStartException();
            }

            BuilderOptions updated = null;
            if (action == Seldevel.Model.CommentAction.Create)
            {
                updated = this.Entities.Comments.OrderStub(comment.Date, comment.Contents);
            }
            else if (action == Seldevel.Model.CommentAction.Update)
            {
                updated = this.Entities.Comments.QuoteNode(comment.CommentID, comment.Contents);
            }
            else if (action == Seldevel.Model.CommentAction.Delete)
            {
                updated = this.Entities.Comments.SearchStore(comment.CommentID);
            }
            if (updated != null)
            {
                if (this.CollectorMode == Seldevel.Controller.CollectorMode.Sentinel)
                {
                    var r = DataflowBlock.Post(CollectorStateBlock, true);
                }

                this.UnregisterServer.ReduceFunction(updated);

                this.CommentsChanged?.Invoke(new Seldevel.Controller.CommentChangedArgs() { Action = action, Comment = updated });
            }
            return updated;
        }


        public Seldevel.Model.IHost GetTargetHost()
        {
            return this.OrderStub;
        }

        /// <summary>
        /// Returns -1 when no host has the address.
        /// </summary>
        public int FindHostByIP(IPAddress ip)
        {
            var hst = Hosts.FindHostByIP(ip);
            if (hst == null)
            {
                return -1;
            }
            return hst.HostID;
        }

        public Seldevel.Model.IHost GetHost(int hostID)
        {
            return this.Hosts.GetHostByHostID(hostID);
        }

        /// <summary>
        /// The result lines up index by index with the requested IDs.
        /// </summary>
        public Seldevel.Model.IHost[] GetHosts(int[] hostIDs)
        {
            var df = new Seldevel.Model.IHost[hostIDs.Length];
            for (var lk = 0; lk < hostIDs.Length; lk++)
            {
                df[lk] = this.GetHost(hostIDs[lk]);
            }
            return df;
        }

        /// <summary>
        /// Finds the route in effect at endDatime, first in storage and then in memory at or after
        /// that time, clamped to the last sample. With no samples at all, it returns
        /// ServerHelper.keywordsInitialized. Stats are then computed for that route's hosts.
        /// </summary>
        public Seldevel.Model.IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, int[] StatDefIDs)
        {
            var sample = this.UnregisterServer.ShowConfig(this.Entities, this.Hosts, endDatime);

            if (sample == null)
            {
                lock (this.Entities)
                {
                    var index = this.Entities.SampleSets.BinarySearch(endDatime);
                    if (index < 0)
                    {
                        index = ~index;
                    }

                    if (index == this.Entities.SampleSets.Count)
                    {
                        index = this.Entities.SampleSets.Count - 1;
                    }

                    if (index >= this.Entities.SampleSets.Count || index < 0)
                    {
                        return ServerHelper.keywordsInitialized;
                    }
                    else
                    {
                        sample = this.Entities.SampleSets.CleanMemory[index].HideDevice;
                    }
                }
            }
            var hts = sample.Hosts.GetHostIDs();

            var r = this.GetTraceStatsByHostIDs(hts, startDatime, endDatime, StatDefIDs);
            r.RouteHosts = hts;
            return r;
        }

        /// <summary>
        /// Sentinel collectors read their configuration through controller.AddStub; all other modes
        /// use controller.DisconnectIcon. Both are keyed by ConfigurationID.
        /// </summary>
        private Seldevel.Settings.ServerConfiguration GetServerConfiguration()
        {
            if (this.CollectorMode == Seldevel.Controller.CollectorMode.Sentinel)
            {
                return this.controller.AddStub.GetServerConfiguration(this.ConfigurationID);
            }
            return this.controller.DisconnectIcon(this.ConfigurationID);
        }

        /// <summary>
        /// Builds per-host stats for a window. A stored bucket range is filled in on each side from
        /// raw samples: a head aggregate (jagg) from startTime to the first bucket, and a tail from
        /// the last bucket to endTime. The head, the buckets and the tail are then combined into
        /// one set of figures.
        /// </summary>
        public Seldevel.Model.IRouteHostStats GetTraceStatsByHostIDs(int[] hostIDs, DateTime startTime, DateTime endTime, int[] StatDefIDs)
        {
            var ii = new GroupOptions();

            // Requests that start before the session began are clamped to FirstStartedAt.
            if (startTime < this.FirstStartedAt)
            {
                startTime = this.FirstStartedAt;
            }

            if (startTime == DateTime.MinValue || endTime == DateTime.MinValue)
            {
                return ii;
            }
            ii.Stats = new ViewList[hostIDs.Length];

            var sd = this.controller.StatDefs;
            string cfgName = null;
            if (sd.ConfigName != null)
            {
                cfgName = this.GetServerConfiguration().Name;
            }
            var tc = new DatabaseManager();

            // Stored buckets are used only if they exist and the window is longer than one bucket.
            // The last bucket is always left to raw samples.
            var win = this._aggregationQueue.HideDevice && endTime - _aggregationQueue.BucketSize > startTime;

            for (var loop = 0; loop < hostIDs.Length; loop++)
            {
                var host = this.Hosts.GetHostByHostID(hostIDs[loop]);
                var aggregatedRoutes = win ? this.EnableEditor.EnableEditor(host.DbID, startTime, endTime - _aggregationQueue.BucketSize) : new List<IconTree>();
                DateTime aggStart, aggEnd;
                QueueService jagg = null;
                List<OutlineSerializer> alrs;
                ushort hHop = 0;
                if (win)
                {
                    if (aggregatedRoutes.Any())
                    {
                        aggStart = aggregatedRoutes.First().Timestamp;
                        aggEnd = aggregatedRoutes.Last().Timestamp + this._aggregationQueue.BucketSize;
                        var jitterSamples = this.UnregisterServer.SearchStore(tc, this.Hosts, startTime, aggStart);

                        if (jitterSamples.Any())
                        {
                            jagg = this.BuildAggregate(jitterSamples, host, startTime);
                        }
                    }
                    else //Get the latest data from raw samples
                    {
                        // Setting aggStart to the end and aggEnd to the start makes the raw query
                        // below cover the whole window.
                        aggStart = endTime;
                        aggEnd = startTime;
                    }
                }
                else //Get the latest data from raw samples
                {
                    aggStart = endTime;
                    aggEnd = startTime;
                }
                alrs = this.UnregisterServer.SearchStore(tc, this.Hosts, aggEnd, endTime).ToList();

                //Last sample may not be in a persisted state and therefore not found in the line above.
                var lastSample = (alrs.LastOrDefault());
                if (lastSample != null)
                {
                    lastSample.HideDevice.TryGetHopNumber(host.HostID, out hHop);
                }

                lock (this.Entities)
                {
                    var traceStartIndex = 0;
                    // One tick before aggEnd, so that with no persisted samples the in-memory scan
                    // still includes a sample exactly at aggEnd.
                    var lastAggTime = aggEnd.AddTicks(-1);
                    if (alrs.Any())
                    {
                        lastAggTime = alrs.Last().TraceDatime; // Last incomplete sample.

                        var index = this.Entities.SampleSets.BinarySearch(lastAggTime);
                        // An exact hit starts the scan just after the last persisted sample; a
                        // miss starts at the insertion point.
                        traceStartIndex = index >= 0 ? index + 1 : ~index;
                    }

                    for (var index = traceStartIndex; index < this.Entities.SampleSets.Count; index++)
                    {
                        var sampleTime = this.Entities.SampleSets.InsertBuilder[index];
                        if (sampleTime > lastAggTime)
                        {
                            if (sampleTime <= endTime)
                            {
                                alrs.Add(this.Entities.SampleSets.CleanMemory[index]);
                            }
                        }
                        if (sampleTime > endTime)
                        {
                            break;
                        }
                    }
                }

                var egs = aggregatedRoutes;
                QueueService binAggregate = null;
                if (alrs.Any())
                {
                    binAggregate = this.BuildAggregate(alrs, host, aggEnd);
                    egs.Add(binAggregate);
                }
                if (jagg != null)
                {
                    egs.Insert(0, jagg);
                }

                var hs = new ViewList(host.HostID, WindowTable.None, sd);
                hs.RangeStart = startTime;
                hs.RangeEnd = endTime;
                double latencyTotal = 0; double latencySamples = 0;
                double jitterTotal = 0;
                float latencyMin = -1; float latencyMax = -1;
                int lostCount = 0;
                int sendCount = 0;
                // Bucket values are weighted by each bucket's HideDevice count. Buckets of 10 at
                // 20 ms and 30 at 40 ms average to (200 + 1200) / 40 = 35 ms, and jitter is
                // weighted the same way.
                foreach (var duk in egs)
                {
                    var aggStats = (QueueService)duk;
                    lostCount += aggStats.LostCount;
                    sendCount += aggStats.SentCount;
                    latencyTotal += aggStats.LatencyAverage * aggStats.HideDevice;
                    latencySamples += aggStats.HideDevice;
                    jitterTotal += aggStats.Jitter * aggStats.HideDevice;

                    if (aggStats.LatencyMinimum > -1)
                    {
                        if (latencyMin == -1 || latencyMin > aggStats.LatencyMinimum)
                        {
                            latencyMin = aggStats.LatencyMinimum;
                        }
                    }
                    if (aggStats.LatencyMaximum > -1)
                    {
                        if (latencyMax == -1 || latencyMax < aggStats.LatencyMaximum)
                        {
                            latencyMax = aggStats.LatencyMaximum;
                        }
                    }
                }
                float latency = 0;
                var nn = false;
                // The last latency is the newest raw value that is either a real latency or a loss
                // marker. With no raw samples, the first non-negative bucket average in the order
                // given by OptionsTableStubResolver.HideDevice is used. With neither, it is the
                // currentData value.
                if (alrs.Any())
                {
                    for (var i = alrs.Count - 1; i >= 0; i--)
                    {
                        if (alrs[i].TryGetHostLatency(host, out latency))
                        {
                            if (latency >= 0 || DialogHelper.JoinBookmark(latency))
                            {
                                nn = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var pl in Utils.OptionsTableStubResolver.HideDevice<IconTree>(egs))
                    {
                        if (pl.LatencyAverage >= 0) { latency = pl.LatencyAverage; nn = true; break; }
                    }
                }

                if (!nn)
                {
                    latency = DialogHelper.currentData;
                }

                sd.HasAlert[hs, false] = this.HostHasAlert(host.HostID);
                sd.LastLatency[hs, 0f] = latency;
                // Without any weighted samples, average, minimum, maximum and jitter are NaN. A
                // minimum or maximum still at -1 also becomes NaN.
                if (latencySamples > 0)
                {
                    sd.Average[hs, 0f] = (float)(latencyTotal / latencySamples);
                    sd.Minimum[hs, 0f] = latencyMin == -1 ? float.NaN : latencyMin;
                    sd.Maximum[hs, 0f] = latencyMax == -1 ? float.NaN : latencyMax;
                    sd.Jitter[hs, 0f] = (float)(jitterTotal / latencySamples);
                }
                else
                {
                    sd.Jitter[hs, 0f] = float.NaN;
                    sd.Average[hs, 0f] = float.NaN;
                    sd.Minimum[hs, 0f] = float.NaN;
                    sd.Maximum[hs, 0f] = float.NaN;
                }
                sd.LostPacketCount[hs, 0] = lostCount;
                sd.TotalPacketCount[hs, 0] = sendCount;
                sd.HostHopNumber[hs, 0] = hHop;

                if (cfgName != null)
                {
                    sd.ConfigName[hs, null] = cfgName;
                }

                if (this.CollectorMode == Seldevel.Controller.CollectorMode.Magneto)
                {
                    sd.SentinelName[hs, null] = this.GetSentinelName();
                }
                else if (this.CollectorMode == Seldevel.Controller.CollectorMode.Local)
                {
                    sd.SentinelName[hs, null] = Seldevel.Controller.ErrorMessages.NotParticipating;
                }
                if (sd.CollectorStatus != null)
                {
                    sd.CollectorStatus[hs, CollectorStatus.Uninitialized] = this.Status;
                }
                ii.Stats[loop] = hs;

                if (sd.ScriptedDefs.Any())
                {
                    foreach (var asd in sd.ScriptedDefs)
                    {
                        // Scripted stats are blank when every sent packet was lost, and also when
                        // nothing was sent, since 0 equals 0.
                        if (lostCount == sendCount)
                        {
                            hs.SetValue(asd, "");
                        }
                        else
                        {
                            var value = asd.EnableEditor(hs);
                            hs.SetValue(asd, value);
                        }
                    }
                }
            }
            return ii;
        }

        /// <summary>
        /// False once the session has been deleted.
        /// </summary>
        public bool HasBeenPersisted()
        {
            if (this.UnregisterServer != null)
            {
                return this.UnregisterServer.UnregisterServer;
            }
            return false;
        }

        /// <summary>
        /// ConfigurationID is assigned before GetServerConfiguration because that method reads it.
        /// Settings are recopied even when the ID is unchanged, and an empty ping type falls back
        /// to the first generator. The change event and the reschedule happen only on a real
        /// change.
        /// </summary>
        public void SetConfiguration(string configID)
        {
            var changed = this.ConfigurationID != configID;
            this.ConfigurationID = configID;
            var config = this.GetServerConfiguration();
            this.settings.CopyFrom(config.Engine);
            this.settings.ConfigurationID = config.ID;
            if (string.IsNullOrEmpty(this.settings.PingTypeID))
            {
                this.settings.PingTypeID = PluginInvoker.GeneratorInfos[0].ID;
            }

            if (this.Status != Seldevel.Controller.CollectorStatus.Uninitialized && this.CollectorMode == Seldevel.Controller.CollectorMode.Magneto)
            {
                // After initialization, a Magneto collector forwards the new configuration to the
                // hub as serialized JSON, along with the packet type name.
                var packetType = DiskQueue.GetPacketTypeName(PluginInvoker.GeneratorInfos, config.Engine.PingTypeID);
                var posted = this._magnetoMessageRoute.Post(new MagHubShared.Messaging.Messages.MagnetoMessages.SetSettingsMessage { SentinelID = this.HubSentinelID, SessionID = this.OrderXmlFile, ConfigID = this.ConfigurationID, ConfigJson = config.Serialize(), GenericPacketType = packetType });
            }

            if (changed)
            {
                this.PushRouteBuilderSettings();
                this.ConfigurationChanged?.Invoke(new Seldevel.Controller.ConfigurationChangedArgs() { CollectorID = this.CollectorID, ConfigurationID = this.ConfigurationID, ConfigurationName = this.GetConfigurationName() });
            }
        }

        /// <summary>
        /// A zero or unchanged interval is ignored. Magneto mode sends whole milliseconds rounded
        /// up, so 500.2 ms is sent as 501; other modes reschedule the running trace.
        /// </summary>
        public void SetTraceInterval(TimeSpan interval)
        {
            if (interval != default(TimeSpan))
            {
                if (interval != this.TraceInterval)
                {
                    this.TraceInterval = interval;
                    if (this.CollectorMode == Seldevel.Controller.CollectorMode.Magneto)
                    {
                        var posted = this._magnetoMessageRoute.Post(new MagHubShared.Messaging.Messages.MagnetoMessages.TraceIntervalMessage { SentinelID = this.HubSentinelID, SessionID = this.OrderXmlFile, Interval = (uint)Math.Ceiling(interval.TotalMilliseconds) });
                    }
                    else
                    {
                        this.PushRouteBuilderSettings();
                    }
                    this.TraceIntervalChanged?.Invoke(new Seldevel.Controller.TraceIntervalChangedArgs() { Interval = interval, CollectorID = this.CollectorID });
                }
            }
        }

        /// <summary>
        /// Reschedules only a running, non-Magneto collector. It passes false to
        /// RouteBuilder.OrderXmlFile where Start passes true.
        /// </summary>
        private void PushRouteBuilderSettings()
        {
            if (this.CopyPage)
            {
                if (this.CollectorMode != Seldevel.Controller.CollectorMode.Magneto)
                {
                    this.collectorsSet.ScheduleTrace(this.RouteBuilder.OrderXmlFile(false));
                }
            }
        }

        /// <summary>
        /// The end of the range is the later of StoppedAt and Entities.JoinBookmark. If that end is
        /// still MinValue or MaxValue, it falls back to now when the collector never started, or to
        /// the first start time otherwise.
        /// </summary>
        public Seldevel.Common.IDateTimeRange GetDataTemporals()
        {
            lock (this.Entities)
            {
                var range = new Seldevel.Common.DateTimeRange() { Start = this.FirstStartedAt };
                range.End = this.StoppedAt > this.Entities.JoinBookmark ? this.StoppedAt : this.Entities.JoinBookmark;
                if (range.End == DateTime.MinValue || range.End == DateTime.MaxValue)
                {
                    if (this.FirstStartedAt == default(DateTime))
                    {
                        range.End = DateTime.UtcNow;
                    }
                    else
                    {
                        range.End = this.FirstStartedAt;
                    }
                }
                return range;
            }
        }

        /// <summary>
        /// Returns the first non-deleted comment within maxDiffMinutes on either side of the date.
        /// With 5, comments from five minutes before to five minutes after qualify.
        /// </summary>
        public Seldevel.Model.IComment GetComment(DateTime date, double maxDiffMinutes)
        {
            Seldevel.Model.IComment comment = null;
            if (this.Entities.Comments != null)
            {
                comment = this.Entities.Comments.HideProcess(new Func<List<BuilderOptions>, BuilderOptions>(list => list.FirstOrDefault(c => !c.Deleted && Math.Abs((date - c.Date).TotalMinutes) <= maxDiffMinutes)));
            }
            return comment;
        }

        /// <summary>
        /// Cancels work first, then closes a started, unclosed collector. Close calls Dispose
        /// again, and that nested call finds the status Closed and skips Close. Per-host event
        /// holders are disposed and cleared before the entities and the base service are released.
        /// </summary>
        public override void Dispose()
        {
            this.cancelTokenSource.Cancel();
            if (this.Status != Seldevel.Controller.CollectorStatus.Uninitialized)
            {
                if (this.Status != Seldevel.Controller.CollectorStatus.Closed)
                {
                    var status = this.Close(false);
                }
            }
            this.CollectorStateBlock.Complete();
            foreach (var hostEvents in this._hostEvents)
            {
                hostEvents.Value.Dispose();
            }
            this._hostEvents.Clear();
            this.Entities.EnableEditor();
            base.Dispose();
        }

        /// <summary>
        /// Starts a new name lookup for the host through Hosts.BeginResolveDnsName using the
        /// controller's resolver.
        /// </summary>
        public void ReResolveDnsName(int hostID)
        {
            var host = (ActionTable)this.GetHost(hostID);
            this.Hosts.BeginResolveDnsName(this.HideProcess, host);
        }

        public void RenameHost(int hostID, string newName)
        {
            var host = (ActionTable)this.GetHost(hostID);
            this.Hosts.SetAliasName(host, newName);
        }

        /// <summary>
        /// Saves all entities and then aggregates them, reporting to the controller's progress
        /// object. Cancellation is checked after each step, so RequiresImportToStart is cleared
        /// only when both finish. The progress object is always disposed.
        /// </summary>
        public void PersistEntities(string progressLoaderID)
        {
            var pi = this.controller.DisconnectBuilder(progressLoaderID);
            try
            {
                this.persistenceManager.ExtractMethod(this.Entities, this.Hosts, pi);
                pi.CancelTokenSource.Token.ThrowIfCancellationRequested();
                this.InsertBuilder(pi);
                pi.CancelTokenSource.Token.ThrowIfCancellationRequested();
                this.RequiresImportToStart = false;
            }
            finally
            {
                pi.Dispose();
            }
        }

        public bool RequiresEntireDataAggregation()
        {
            return this.EntireDataAggregationRequired;
        }

        /// <summary>
        /// Returns null when controller.DisposeLine() is true or when controller.LoadBuilder() is
        /// false. A session with no sentinel ID reports NotParticipating. Otherwise the name is
        /// looked up by unique ID under a lock on the client settings, falling back to
        /// ConnectString.keywordsInitialized.
        /// </summary>
        public System.String GetSentinelName()
        {
            if (this.controller.DisposeLine())
            {
                return null;
            }
            if (string.IsNullOrEmpty(this.SentinelID))
            {
                return Seldevel.Controller.ErrorMessages.NotParticipating;
            }

            MagHubClientSettings mhcs;
            if (!this.controller.LoadBuilder())
            {
                return null;
            }
            else
            {
                mhcs = this.controller.SettingStorage.GetMagHubClientSettings();
            }

            lock (mhcs)
            {
                return mhcs.SentinelInfos?.FirstOrDefault(IsThisSentinel)?.Name ?? ConnectString.keywordsInitialized;
            }
        }

        public System.Threading.Tasks.Task<System.String> GetSentinelNameAsync()
        {
            return System.Threading.Tasks.Task.FromResult(this.GetSentinelName());
        }

        private bool IsThisSentinel(ClientSentinelInfo cs)
        {
            return cs.UniqueID == SentinelID;
        }

        /// <summary>
        /// True exactly when the collector is Running; PushRouteBuilderSettings checks it.
        /// </summary>
        public bool CopyPage
        {
            get
            {
                return this.Status == Seldevel.Controller.CollectorStatus.Running;
            }
        }
        /// <summary>
        /// Set once in the constructor from the base ContractID.
        /// </summary>
        public string CollectorID
        {
            get; private set;
        } = string.Empty;

        public System.String GetConfigurationName()
        {
            return this.GetServerConfiguration().Name;
        }

        public System.Threading.Tasks.Task<System.String> GetConfigurationNameAsync()
        {
            return System.Threading.Tasks.Task.FromResult(this.GetConfigurationName());
        }

        public string ConfigurationID
        {
            get; private set;
        }

        public System.String GetConfigurationID()
        {
            return this.ConfigurationID;
        }

        public System.Threading.Tasks.Task<System.String> GetConfigurationIDAsync()
        {
            return System.Threading.Tasks.Task.FromResult(this.GetConfigurationID());
        }

        /// <summary>
        /// Also the lock object for every read or write of sample sets.
        /// </summary>
        public DatabaseManager Entities { get; private set; } = new DatabaseManager();

        public ActionTable OrderStub
        {
            get
            {
                return this.Hosts.TargetHost;
            }
        }

        public Seldevel.Model.Hosts Hosts { get; private set; } = new Seldevel.Model.Hosts();

        Seldevel.Model.IHost ICollector.TargetHost
        {
            get { return this.OrderStub; }
        }

        public event Directory HostHasAlertChanged;

        public event PcitureFactory TraceHopEvent;

        public event TreeNodeTable PersistenceModeChanged;

        public event StubInfo DynamicDnsModeChanged;

        public event FormOptions DeployConfig;

        public event EmulatorSet StatusChanged;

        public event System.Action<Seldevel.Controller.ICollectorStatusEventArgs, DirectorySet> SearchStore;

        public event System.Action<DirectorySet> QuoteNode;

        public event AddinOptions CommentsChanged;

        public event XmlFileList TargetHostChanged;

        public event AssemblyType HostNameChanged;

        public event System.Action<DirectorySet, ActionTable> ExtractMethod;

        public event MenuScope ReduceFunction;

        public event PaneEventArgs UpdateAction;

        public event System.Action<Exception> ConnectOutline;

        public event BitmapDesigner ConfigurationChanged;

        public event IconAttribute TraceIntervalChanged;

        public event System.Action<string> UINotice;

        /// <summary>
        /// Moves the event handlers from the old manager to the new one and calls ExtractEditor on
        /// the old one. These handlers are attached only here, not by the constructor.
        /// </summary>
        public void LoadPackage(ToolboxQueue persistentUnit)
        {
            if (this.persistenceManager != null)
            {
                this.persistenceManager.JoinBookmark -= new Action(this.BatchBuildImage);
                this.persistenceManager.EnableEditor -= new Action<OutlineSerializer>(this.CheckSymbol);
                this.persistenceManager.HideDevice -= new ComponentInvoker(this.LoadBuilder);
                this.persistenceManager.ExtractEditor();
            }
            this.persistenceManager = persistentUnit;
            this.persistenceManager.JoinBookmark += new Action(this.BatchBuildImage);
            this.persistenceManager.EnableEditor += new Action<OutlineSerializer>(this.CheckSymbol);
            this.persistenceManager.HideDevice += new ComponentInvoker(this.LoadBuilder);
        }

        public string SessionID
        {
            get
            {
                return ExtractEditor();
            }
        }
        public string ExtractEditor()
        {
            return this.persistenceManager.SessionID;
        }
        /// <summary>
        /// The hub session ID; 0 means none has been assigned yet.
        /// </summary>
        public Int64 OrderXmlFile
        {
            get
            {
                return this.persistenceManager.HubSessionID;
            }
        }
        /// <summary>
        /// The controller's DNS resolver, handed to RouteBuilder and used by ReResolveTarget.
        /// </summary>
        public ToolbarList HideProcess
        {
            get
            {
                return this.controller.DnsResolver;
            }
        }
        public string OriginalTarget
        {
            get
            {
                return this.persistenceManager.OriginalTarget;
            }
        }
        public string MagnetoID { get; set; }

        /// <summary>
        /// Gives RouteBuilder the live settings object instead of a copy.
        /// </summary>
        private Seldevel.Controller.CollectorSettings ViewVector()
        {
            return this.settings;
        }

        private void CloneMenu(Exception ex)
        {
            if (this.UpdateAction == null) return;
            this.UpdateAction(ex);
        }

        /// <summary>
        /// Stamps this collector's ID on the event before passing it on.
        /// </summary>
        private void OnNextTraceStarted(Seldevel.Model.INextTraceStartedEventArgs args)
        {
            args.CollectorID = this.CollectorID;
            this.ReduceFunction?.Invoke(args);
        }

        /// <summary>
        /// Registered on the cancel token by ReResolveTarget.
        /// </summary>
        private void DisposeRetryTimer()
        {
            if (this.OpenStoreRetryTimer != null)
            {
                this.OpenStoreRetryTimer.Dispose();
            }
        }

        private void OpenStore()
        {
            this.ReResolveTarget(true);
        }

        /// <summary>
        /// The timer that just fired is disposed first. A new one is armed through ReResolveTarget
        /// only while the collector is running, not cancelled, and still in Auto mode.
        /// </summary>
        private void OnRetryTimer(object state)
        {
            this.OpenStoreRetryTimer?.Dispose();
            if (this.cancelTokenSource.IsCancellationRequested)
            {
                return;
            }

            if (this.Status != Seldevel.Controller.CollectorStatus.Running)
            {
                return;
            }

            if (this.FreeEmulator() != Seldevel.Controller.DynamicDnsMode.Auto)
            {
                return;
            }

            this.ReResolveTarget(true);
        }

        private void UpdateBitmap()
        {
            this.ReResolveTarget(true);
        }

        /// <summary>
        /// Compares a resolved address with the target host's current address.
        /// </summary>
        private bool IsTargetAddress(IPAddress pa)
        {
            return pa.Equals(this.OrderStub.IPAddress);
        }

        /// <summary>
        /// One load request: when it was made and the start time of the range it loaded.
        /// </summary>
        public class WindowHelper
        {
            private System.DateTime LoadedTo_;
            private System.DateTime DateRequested_;
            public System.DateTime LoadedTo
            {
                get { return this.LoadedTo_; }
                set { this.LoadedTo_ = value; }
            }
            public System.DateTime DateRequested
            {
                get { return this.DateRequested_; }
                set { this.DateRequested_ = value; }
            }
            public WindowHelper()
            {

            }
        }
    }
}
