/*
 * Holds at most one ICollector from the ping server and keeps its configuration ID, trace interval
 * and persistence mode, caching them while no collector is attached. It forwards the collector's
 * events to its own events, the trace graph (TraceGraphViewModel) and DriveGroup. A collector is
 * attached through JoinWindow, either directly, through ProcessToolbar or CloseNode after a new
 * trace is created on the server, or through ListFile after settings are synced. DisposeMethod
 * unhooks it and clears the field so a later JoinWindow can attach another. View state such as the
 * interaction mode, live scrolling and the trace time bounds is read and written on
 * WorkingSetSource, which this class shares with its base.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace CoreLib
{
    public class ConfigStack : ProcessProvider
    {
        /// <summary>
        /// License service; GetCurrent() provides the effective mode for DriveGroup at construction
        /// and the license argument for every SavePP2 export.
        /// </summary>
        public ILicenseService keywordsInitialized;

        public event MenuItemType IncreaseClient;
        /// <summary>
        /// Signature of IncreaseClient, which is raised with the new value each time IsVisible
        /// actually changes.
        /// </summary>
        public delegate void MenuItemType(bool isVisible);

        public event AssemblyType PrintEmulator;

        public event EmulatorSet CloseStore;


        public event Action<string> RegisterVector;

        public event XmlFileList ReduceFunction;

        public event PcitureFactory OpenMenu;

        public event Action<IConfigurationChangedArgs> UpdateAction;

        public event IconAttribute BuildConnection;

        public event Action BatchBuildProcess;

        public event Action ChangeView;

        /// <summary>
        /// Wires the graph's callbacks (Order, ExitFile) and DriveGroup's callbacks back to this
        /// instance; the graph's GetTargetHost callback (Order) reads _collector directly, so it
        /// works only once a collector is joined.
        /// </summary>
        public ConfigStack(IPingServer pingServer, ILicenseService licenseService, DisplaySettings displaySettings, GeneralSettings generalSettings, AssemblySettings assemblySettings, MenuAttribute uiThreadRunner) : base(pingServer, displaySettings, generalSettings)
        {
            UIThreadRunner = uiThreadRunner;
          _pingServer = pingServer;
            keywordsInitialized = licenseService;
            // ColDefs keeps the result of EnableEditor(), while DefaultColDefs keeps the settings
            // object itself.
            ColDefs = assemblySettings.EnableEditor();
            DefaultColDefs = assemblySettings;
            TraceGraphViewModel = new DialogTree(this, assemblySettings);
            TraceGraphViewModel.GetTargetHost = Order;
            TraceGraphViewModel.HostHasTimegraph = ExitFile;
            TraceGraphViewModel.ErrorRaised += Tgvm_StreamEnded;
            // The license mode is read once here, so a later license change does not reach this
            // DriveGroup.
            DriveGroup = new DiskContext(_pingServer, this, false, keywordsInitialized.GetCurrent().EffectiveMode);
            DriveGroup.UnregisterServer += AggregationController_StreamEnded;
            DriveGroup.JoinBookmark += AggregationController_Prepared;
            DriveGroup.ky = GetNodeCount;
            WorkingSetSource.CopyPage += DisplaySettings_TimeGraphModeChanged;
            // Starting interval until a collector is joined or ListFile runs, either of which can
            // replace it.
            _curTraceInterval = _pingServer.GetDefaultTraceInterval ();

        }

        public override DiskContext DriveGroup { get; protected set; }

        private bool _isVisible = true;
        private bool _wasLiveScrolling;
        /// <summary>
        /// Hiding remembers whether live scrolling was on, and showing again switches it back on
        /// only if it was; showing never turns it off. Example: live scrolling on, set to false
        /// stores true, then set to true restores IsLiveScrolling = true.
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Early return keeps _wasLiveScrolling from being overwritten and suppresses the
                // event when nothing changed.
                if (_isVisible == value)
                    return;

                _isVisible = value;

                if (_isVisible)
                {
                    if (_wasLiveScrolling)
                        WorkingSetSource.IsLiveScrolling = true;
                }
                else
                    _wasLiveScrolling = WorkingSetSource.IsLiveScrolling;

                IncreaseClient?.Invoke(_isVisible);
            }
        }

        public MenuAttribute UIThreadRunner { get; private set; }

        public IHost TargetHost
        {
            get => _collector?.TargetHost;
        }

        public IPAddress TargetIP
        {
            get => _collector?.TargetHost.IPAddress;
        }

        public string OriginalTarget
        {
            get => _collector?.OriginalTarget;
        }

        public event Action<SessionPersistenceMode> EditMethod;

        /// <summary>
        /// With no collector the null-coalescing yields Uninitialized rather than null.
        /// </summary>
        public CollectorStatus Status => _collector?.GetStatus() ?? CollectorStatus.Uninitialized;

        public string UpdateDirectory()
        {
            return _collector?.GetConfigurationName();
        }

        public Task<string> SortStream()
        {
            // Returns a completed null task when no collector exists, so callers can always await
            // the result.
            return _collector?.GetConfigurationNameAsync() ?? Task.FromResult<string>(null);
        }

        /// <summary>
        /// False with no collector, because null compares unequal to Running.
        /// </summary>
        public bool IsRunning => _collector?.GetStatus() == CollectorStatus.Running;

        public bool IsIdle => !IsRunning;

        public bool TargetIsIPV6
        {
            get
            {
                var target = TargetIP;
                if (target == null)
                    return false;

                return target.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            }
        }


        private string _configID; // per configuration, not per trace!

        /// <summary>
        /// The ID is stored even without a collector, so ListFile can push it to an uninitialized
        /// collector later through ProcessTree().
        /// </summary>
        public override void RecurseTree(string configurationID)
        {
            _configID = configurationID;

            if (HasCollector)
                _collector.SetConfiguration(configurationID);
        }

        private TimeSpan _curTraceInterval;

        public override TimeSpan GetCurrentPollPeriod()
        {
            return _curTraceInterval;
        }

        /// <summary>
        /// Same pattern as RecurseTree: stored always, forwarded only when a collector exists;
        /// ListFile pushes the stored value through GetCurrentPollPeriod().
        /// </summary>
        public override void SetCurrentPollPeriod(TimeSpan traceInterval)
        {
           _curTraceInterval = traceInterval;

            if (HasCollector)
                _collector.SetTraceInterval(traceInterval);
        }

        /// <summary>
        /// Without a collector the mode is held in both the private pending field and the public
        /// property; JoinWindow later sends it to the collector and clears both.
        /// </summary>
        public async Task SaveSolution(SessionPersistenceMode persistenceMode)
        {
            if (!HasCollector)
            {
                CachedPersistentMode = _CachedPersistenceMode = persistenceMode;
                return;
            }

            await _collector.SetPersistenceMode(persistenceMode);
        }

        public string CollectorID => _collector?.CollectorID;

        public ICollector Collector => _collector;

        private bool HasCollector => _collector != null;

        private ICollector _collector = null;

        private SessionPersistenceMode? _CachedPersistenceMode;

        /// <summary>
        /// With a collector the live mode is fetched and also refreshes CachedPersistentMode;
        /// otherwise the pending mode, or null if none was set, is returned.
        /// </summary>
        public async Task<SessionPersistenceMode?> IncreaseProject()
        {
            if (_collector != null)
                return CachedPersistentMode = await _collector.GetPersistenceModeAsync();

            return _CachedPersistenceMode;
        }

        public SessionPersistenceMode? CachedPersistentMode { get; private set; }

        public override string ProcessTree()
        {
            return _configID;
        }

        /// <summary>
        /// -1 marks "not set"; ConnectStream raises ChangeView only when the value really changes,
        /// so repeated calls with the same ID are silent.
        /// </summary>
        private long _lastAgentHubID = -1;

        public long ClonePane()
        {
            return _lastAgentHubID;
        }

        public void ConnectStream(long lastAgentHubID)
        {
            if (_lastAgentHubID != lastAgentHubID)
            {
                _lastAgentHubID = lastAgentHubID;
                ChangeView?.Invoke();
            }
        }

        public DialogTree TraceGraphViewModel { get; private set; }

        public string SessionID => _collector?.SessionID;

        /// <summary>
        /// Requires a joined collector.
        /// </summary>
        public bool RebuildIcon()
        {
            return _collector.HasBeenPersisted();
        }

        /// <summary>
        /// Assigned to DriveGroup.ky in the constructor; the answer is the host's hop number from
        /// the trace graph, through RemoveWindow.
        /// </summary>
        private int GetNodeCount(IHost host, string configurationID)
        {
            return RemoveWindow(host);
        }

        private void DisplaySettings_TimeGraphModeChanged()
        {
            // The graph is refreshed to the focus right time in the first two modes always, and in
            // the default or Labeling mode only when live scrolling is off or the collector is not
            // running, so a live running graph is not pulled back to the focus time.
            if (WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Docking
                || WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Change
                || ((WorkingSetSource.InteractionMode == default(ProcessTree.PathOptions) || WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Labeling) && (!WorkingSetSource.IsLiveScrolling || !IsRunning)))
            {
                // Refreshes the whole graph anchored at the focus window's right edge.
                TraceGraphViewModel.QueueFullRefresh(WorkingSetSource.FocusRightTime);
            }
        }

        /// <summary>
        /// Every rename updates the graph labels and is relayed; only a rename of the target host
        /// also copies the names onto TargetHost and raises SortVector. With no target,
        /// TargetHost?.HostID is null and the branch is skipped.
        /// </summary>
        protected virtual void LoadPackage(IHostNameResolutionArgs eventArgs)
        {
            TraceGraphViewModel.QuoteNode(eventArgs.HostID, eventArgs.AliasName, eventArgs.HostName);

            PrintEmulator?.Invoke(eventArgs);

            if (eventArgs.HostID == TargetHost?.HostID)
            {
                TargetHost.AliasName = eventArgs.AliasName;
                TargetHost.HostName = eventArgs.HostName;
                SortVector?.Invoke(TargetHost);
            }
        }

        public event Action<IHost> SortVector;


        /// <summary>
        /// Runs for each hop event from the collector: relay, hand to DriveGroup along with the
        /// current visibility, then possibly advance the graph.
        /// </summary>
        protected virtual void ExtractEditor(ITraceEventArgs eventArgs)
        {
            OpenMenu?.Invoke(eventArgs);

            DriveGroup.DisposeLine(eventArgs, IsVisible);

            // MostRecentTrace only moves forward; an older trace date leaves it unchanged.
            if (WorkingSetSource.MostRecentTrace < eventArgs.TraceDate)
            {
                // move MostRecentTrace forward
                try
                {
                    // The write runs through the UI thread runner with a 500 ms limit; a
                    // cancellation or timeout is caught so this handler still reaches the host
                    // update below.
                    UIThreadRunner.Invoke(delegate
                     {
                         WorkingSetSource.MostRecentTrace = eventArgs.TraceDate;
                     }, TimeSpan.FromMilliseconds(500));
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException) { }
            }
            // Per-host graph updates are queued only when instant host updates are enabled.
            if (WorkingSetSource.InstantTraceGraphHostUpdates)
                TraceGraphViewModel.QueueHostUpdate(eventArgs.HostID, eventArgs.TraceDate, eventArgs.RouteHosts);
        }

        public int RemoveWindow(IHost host)
        {
            return TraceGraphViewModel.GetHopNumber(host);
        }
        /// <summary>
        /// False when there is no target host, otherwise true only for a matching HostID.
        /// </summary>
        public bool HideNetwork(IHost host)
        {
            if (TargetHost != null)
                return TargetHost.HostID == host.HostID;
            return false;
        }

        /// <summary>
        /// With no collector CollectorID is null, so only a null ID matches.
        /// </summary>
        private bool CorresponsTo(string collectorID)
        {
            return collectorID == CollectorID;

        }
        public void FreeBitmap()
        {
            DriveGroup.NavigateTreeNode(TargetHost, CollectorID);
        }


        /// <summary>
        /// Attaches a collector once: null is ignored, and a second collector throws until
        /// DisposeMethod clears the field. The collector's configuration ID and interval replace
        /// any values set before the join.
        /// </summary>
        public void JoinWindow(ICollector coll, bool setAbsTemporals = true)
        {
            if (coll == null)
            {
                return;
            }

            if (_collector != null)
                throw new Exception("Error, can not set collector again.");

            _collector = coll;
            _configID = _collector.GetConfigurationID();
            _curTraceInterval = _collector.GetTraceInterval();

            // Collectors that need whole-data aggregation force Shell mode, a 5-minute graph
            // period and live scrolling.
            if (_collector.RequiresEntireDataAggregation())
            {
                WorkingSetSource.InteractionMode = CoreLib.ProcessTree.PathOptions.Shell;
                WorkingSetSource.TimeGraphPeriod = TimeSpan.FromMinutes(5);
                WorkingSetSource.IsLiveScrolling = true;
            }

            if (_CachedPersistenceMode != null) // initial persistence mode given
            {
#pragma warning disable 4014
                _collector.SetPersistenceMode((SessionPersistenceMode)_CachedPersistenceMode);
#pragma warning restore 4014
                CachedPersistentMode = _CachedPersistenceMode = null;
            }

            // The collector's data range becomes the bounds that ProcessRegistry clamps exports
            // to.
            var dataTemporals = coll.GetDataTemporals();

            var lt = dataTemporals.End.ToLocalTime();
            WorkingSetSource.OldestTrace = dataTemporals.Start;
            WorkingSetSource.MostRecentTrace = dataTemporals.End;

            var rt = WorkingSetSource.TimeGraphRightTime.ToLocalTime();


            // Only when true are the nine handlers attached; DisposeMethod removes the same nine.
            if (setAbsTemporals)
            {
                _collector.TraceHopEvent += ExtractEditor;
                _collector.HostHasAlertChanged += SortDatabase;
                _collector.HostNameChanged += LoadPackage;
                _collector.StatusChanged += ShowClient;
                _collector.UINotice += AllocateFunction;
                _collector.PersistenceModeChanged += HideControl;
                _collector.ConfigurationChanged += RebuildVector;
                _collector.TraceIntervalChanged += EnableFunction;

                _collector.TargetHostChanged += ExtractDisk;
            }

            // Announces the collector's current mode, hands the collector to the graph, then
            // raises BatchBuildProcess, in that order.
            EditMethod?.Invoke(_collector.GetPersistenceMode());
            TraceGraphViewModel.ExtractEditor(_collector);
            BatchBuildProcess?.Invoke();
        }

        void ExtractDisk(ITargetHostChangedArgs eventArgs)
        {
            ReduceFunction?.Invoke(eventArgs);
        }      

        void SortDatabase(IHostHasAlertChangedArgs eventArgs)
        {
            TraceGraphViewModel.SearchStore(eventArgs.HostID, eventArgs.HasAlert);
        }

        /// <summary>
        /// Keeps _configID in step with the collector so ProcessTree() reports the current
        /// configuration.
        /// </summary>
        void RebuildVector(IConfigurationChangedArgs eventArgs)
        {
            _configID = eventArgs.ConfigurationID;
            UpdateAction?.Invoke(eventArgs);
        }

        /// <summary>
        /// Keeps the cached interval in step, so GetCurrentPollPeriod matches the collector.
        /// </summary>
        void EnableFunction(ITraceIntervalChangedArgs eventArgs)
        {
            _curTraceInterval = eventArgs.Interval;

            BuildConnection?.Invoke(eventArgs);
        }

        void HideControl(ISessionPersistenceModeChangedEventArgs eventArgs)
        {
            EditMethod?.Invoke(eventArgs.NewMode);
        }

        void AllocateFunction(string msg)
        {
            RegisterVector?.Invoke(msg);
        }

        /// <summary>
        /// Events from other collectors are ignored; a switch to Paused or Running first calls
        /// DriveGroup.OrderXmlFile through CloneBookmark, then the event is relayed.
        /// </summary>
        void ShowClient(ICollectorStatusEventArgs eventArgs)
        {
            if (CorresponsTo(eventArgs.CollectorID))
            {
                if (eventArgs.NewStatus == CollectorStatus.Paused || eventArgs.NewStatus == CollectorStatus.Running)
                {
                    CloneBookmark();
                }
                CloseStore?.Invoke(eventArgs);
            }
        }

        /// <summary>
        /// Creates a trace on the server, looks up the collector by the returned ID and joins it if
        /// found; JoinWindow throws if a collector is already attached.
        /// </summary>
        public async Task ProcessToolbar(string target, string name, TimeSpan traceInterval, long lastAgentHubID)
        {

            var collectorID = await _pingServer.CreateNewTraceOnSentinel(target, name, traceInterval, lastAgentHubID, true);

            var newCollector = _pingServer.GetCollectorByID(collectorID);

            if (newCollector != null)
                JoinWindow(newCollector);
        }

        /// <summary>
        /// Like ProcessToolbar but with async lookup; keepOldCollector is only passed to the
        /// server, and this instance still throws if it already holds a collector.
        /// </summary>
        public async Task CloseNode(string targetNameOrAddress, IPAddress targetAddress, string configurationName, string configurationID, TimeSpan traceInterval, bool keepOldCollector)
        {


            var collectorID = await _pingServer.CreateNewTraceAsync(targetNameOrAddress, targetAddress, configurationName, configurationID, traceInterval, null, keepOldCollector);

            var newCollector = await _pingServer.GetCollectorByIDAsync(collectorID);

            if (newCollector != null)
                JoinWindow(newCollector);

        }


        /// <summary>
        /// The focus window is used only when both times are default; then both are clamped to the
        /// known data range. Example: focus 10:00–10:30 with MostRecentTrace 10:20 exports
        /// 10:00–10:20. If only endTime is given, startTime stays at DateTime.MinValue and is
        /// clamped up to OldestTrace.
        /// </summary>
        public async Task ProcessRegistry(Stream s, int numHosts = -1, DateTime startTime = default, DateTime endTime = default)
        {
            if (startTime == default)
            {
                if (endTime == default)
                {
                    startTime = WorkingSetSource.FocusLeftTime;
                    endTime = WorkingSetSource.FocusRightTime;
                }
            }

            if (endTime > WorkingSetSource.MostRecentTrace)
                endTime = WorkingSetSource.MostRecentTrace;

            if (startTime < WorkingSetSource.OldestTrace)
                startTime = WorkingSetSource.OldestTrace;

            byte[] tgram = await _pingServer.SavePP2(CollectorID, startTime, endTime, numHosts, keywordsInitialized.GetCurrent());
            // The bytes are written to the caller's stream, which is neither flushed nor closed
            // here.
            s.Write(tgram, 0, tgram.Length);
        }
        public async Task UnregisterDatabase(Stream s)
        {
            // Passes default times and -1 hosts to the server unchanged, with none of the clamping
            // done by ProcessRegistry.
            byte[] tgram = await _pingServer.SavePP2(CollectorID, default, default, -1, keywordsInitialized.GetCurrent());
            s.Write(tgram, 0, tgram.Length);
        }
        public void SearchSolution(Stream s, bool extended, string separator, long timeFormat, long backfillFormat)
        {
            // Disposing the StreamWriter also closes s, so the caller cannot write to it
            // afterwards.
            using (StreamWriter sw = new StreamWriter(s, Encoding.UTF8))
            {
                string csvString = _collector.GetCsvString(extended, separator, timeFormat, backfillFormat);
                sw.Write(csvString);
            }
        }

        public ClientSet DisableDevice(IHost host)
        {
            return DriveGroup.NavigateTreeNode(host, CollectorID);
        }

        /// <summary>
        /// Returns the target's average latency over the graph's left–right window and reports that
        /// window's length through period.
        /// </summary>
        public float EditReference(out TimeSpan period)
        {
            period = WorkingSetSource.TimeGraphPeriod;
            return _collector.GetTargetHostAverageLatency(WorkingSetSource.TimeGraphLeftTime, WorkingSetSource.TimeGraphRightTime);
        }

        public IRouteHostStats AllocateBuilder(int[] hostIds, DateTime leftTime, DateTime rightTime)
        {
            // A null hostIds requests stats for all hosts; the collector receives a copy of the
            // stat definitions, and the original definitions are attached to a non-null result.
            var result = hostIds != null ? _collector.GetTraceStatsByHostIDs(hostIds, leftTime, rightTime, ColDefs.StatDefs.CopyPage()) : _collector.GetTraceStats(leftTime, rightTime, ColDefs.StatDefs.CopyPage());
            if (result != null)
                result.SetStatDefs(ColDefs.StatDefs);

            return result;
        }

        public void ReduceStub()
        {
            // The returned status is discarded.
            var status = _collector.Start();
        }

        /// <summary>
        /// Pauses only a running collector; with none it does nothing.
        /// </summary>
        public void DeleteWindow()
        {

            if (HasCollector)
            {
                if (_collector.GetStatus() == CollectorStatus.Running)
                    _collector.Pause();
            }
        }


        private void CloneBookmark()
        {
            DriveGroup.OrderXmlFile();
        }

        /// <summary>
        /// Two preconditions: a collector must be joined and must already have a non-blank
        /// CollectorID.
        /// </summary>
        public IHost OpenMemory(int hostID)
        {
            if (!HasCollector)
                throw new Exception("No collector!");

            if (string.IsNullOrWhiteSpace(CollectorID))
                throw new Exception("We are not yet connected, wait!");

            return _collector.GetHost(hostID);
        }


        /// <summary>
        /// Handlers are removed from the collector the server returns for CollectorID, not from
        /// _collector itself; the collector is closed only when forceDispose is true, and
        /// _collector is always cleared so JoinWindow accepts a new one.
        /// </summary>
        public void DisposeMethod(bool forceDispose)
        {
            TraceGraphViewModel.StopWorker();
            DriveGroup.CopyPage();

            if (HasCollector)
            {
                var coll = _pingServer.GetCollectorByID(CollectorID);

                // unregister from events
                if (coll != null)
                {
                    coll.TraceHopEvent -= ExtractEditor;
                    coll.HostHasAlertChanged -= SortDatabase;
                    coll.HostNameChanged -= LoadPackage;
                    coll.StatusChanged -= ShowClient;
                    coll.UINotice -= AllocateFunction;
                    coll.PersistenceModeChanged -= HideControl;
                    coll.ConfigurationChanged -= RebuildVector;
                    coll.TraceIntervalChanged -= EnableFunction;
                    coll.TargetHostChanged -= ExtractDisk;

                    if (forceDispose)
                        coll.Close(false);

                }
            }
            _collector = null;
        }

        /// <summary>
        /// Runs base disposal first, then stops and cancels the graph worker and shuts DriveGroup
        /// down; only DriveGroup's UnregisterServer handler is removed here.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            TraceGraphViewModel.StopWorker();
            TraceGraphViewModel.CancelWorker();
            DriveGroup.UnregisterServer -= AggregationController_StreamEnded;
            DriveGroup.HideProcess();
        }

        public IDateTimeRange FreeToolbox()
        {
            if (!HasCollector)
                throw new Exception("No collector!");

            return _collector.GetDataTemporals();
        }

        /// <summary>
        /// Yields default(DateTime) when no collector is joined.
        /// </summary>
        public DateTime FirstStartedAt => _collector?.FirstStartedAt ?? default(DateTime);

        /// <summary>
        /// An uninitialized collector receives this instance's configuration and interval; an
        /// already-started one instead pushes its configuration, interval and hub sentinel ID onto
        /// this instance. Either way, live scrolling and Shell mode are set before joining, then
        /// the graph is fully refreshed and its worker started.
        /// </summary>
        public void ListFile(ICollector coll)
        {
            if (coll == null)
                throw new Exception();

            if (coll.GetStatus() == CollectorStatus.Uninitialized)
            {
                coll.SetConfiguration(ProcessTree());
                coll.SetTraceInterval(GetCurrentPollPeriod());
            }
            else
            {
                RecurseTree(coll.GetConfigurationID());
                SetCurrentPollPeriod(coll.GetTraceInterval());
                ConnectStream(coll.HubSentinelID);
            }

            WorkingSetSource.IsLiveScrolling = true;
            WorkingSetSource.InteractionMode = CoreLib.ProcessTree.PathOptions.Shell;

            JoinWindow(coll, true);
            TraceGraphViewModel.QueueFullRefresh(WorkingSetSource.FocusRightTime);
            TraceGraphViewModel.StartWorker();

        }

        /// <summary>
        /// Requires a joined collector, as does ConnectEmulator.
        /// </summary>
        public void DisableProject(int hostID)
        {
            _collector.ReResolveDnsName(hostID);
        }

        public void ConnectEmulator(IHost host, string aliasName)
        {
            _collector.RenameHost(host.HostID, aliasName);
        }

        /// <summary>
        /// Graph callback for the target host; it requires a joined collector.
        /// </summary>
        private IHost Order()
        {
            return _collector.TargetHost;
        }

        /// <summary>
        /// Graph callback that asks DriveGroup whether the host has a time graph.
        /// </summary>
        private bool ExitFile(IHost host)
        {
            return DriveGroup.ReduceGroup(host);
        }

        /// <summary>
        /// Graph and DriveGroup errors both funnel into FireEngineException.
        /// </summary>
        void Tgvm_StreamEnded(Exception ex)
        {
            FireEngineException(ex);
        }

        void AggregationController_StreamEnded(Exception ex)
        {
            FireEngineException(ex);
        }

        void AggregationController_Prepared(ActivityType viewMode)
        {
            // The graph is notified each time DriveGroup reports it is prepared, before the mode
            // fallback below.
            TraceGraphViewModel.ExtractMethod();

            // Without time graphs, the Change mode falls back to Labeling and the default mode
            // switches to live scrolling.
            if (!DriveGroup.HasTimeGraphs)
            {
                if (WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Change)
                    WorkingSetSource.InteractionMode = CoreLib.ProcessTree.PathOptions.Labeling;
                else if (WorkingSetSource.InteractionMode == default(ProcessTree.PathOptions))
                    WorkingSetSource.IsLiveScrolling = true;
            }
        }
    }
}
