/*
 * Keeps a concurrent list of StreamSet rows, one per collector and host, and keeps them in step
 * with events from the summary, the DiskContext and WorkingSetSource. Per-host stats are
 * recomputed on one long-running worker thread, ReduceControl. Producers put a row's UniqueID, or
 * a refresh-all marker key, into pendingUpdates and set updateSignal; the worker drains the
 * dictionary in DetachToolbox. Each row change is raised through QuoteNode. After ReplaceDisk,
 * those changes are queued and applied in batches on a caller-supplied render queue. The
 * constructor subscribes all handlers, PrintIcon and ReplaceDisk may each run once, and Dispose
 * cancels the worker and unsubscribes from the summary.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Seldevel.Settings;
using Seldevel.Licensing;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using Seldevel.Controller;
using Seldevel.Common;
using Seldevel.Model;

namespace CoreLib
{
public partial class PaneSettings : ProcessProvider{


    public event DeploymentProvider CopyPage;

    // Variables
    // Variable Definitions
    private Utils.ConcurrentList<StreamSet> items = new Utils.ConcurrentList<StreamSet>();
    /// <summary>
    /// Wraps whatever GetItems returns in a ReadOnlyCollection, so callers cannot add or remove
    /// rows through the result.
    /// </summary>
    public ReadOnlyCollection<StreamSet> OrderStub()
    {
        return this.items.GetItems().AsReadOnly();
    }

    public bool DeployConfig(out int count)
    {
        // Returns TryScan's own result and passes a selector that reads the list's Count into
        // count.
        return this.items.TryScan(list => list.Count, out count);
    }

    public bool HasItems
    {
        get
        {
            // JoinBookmark is the predicate, so null entries never count as items.
            return this.items.SingleOrDefault(new Func<StreamSet, bool>(this.JoinBookmark)) != null;
        }
    }
    private bool JoinBookmark(StreamSet item)
    {
        return item != null;
    }
    public bool HasSentinelRows
    {
        get
        {
            // A null row counts as having no sentinel, so one null entry does not throw here.
            return this.items.Any(item => !string.IsNullOrEmpty(item != null ? item.CurrentData.SentinelName : null));
        }
    }
    public bool SearchStore()
    {
        // Passes the question straight to the summary.
        return this.summary.AnyRequireEntireDataAggregation();
    }

    private string configurationID;
    public override string ProcessTree()
    {
        // Set by the constructor from summary.ConfigurationID and replaced by RecurseTree.
        return this.configurationID;
    }
    /// <summary>
    /// Cancelled only in Dispose. ReduceControl checks it to leave its loop, and DetachToolbox
    /// checks it after each row's stats query.
    /// </summary>
    private CancellationTokenSource cancellation = new CancellationTokenSource();
    /// <summary>
    /// Keys are a row's UniqueID for a single-row refresh, or refreshAllKey with a null value to
    /// recompute every row. Reusing a key that is already present collapses repeated requests into
    /// one entry.
    /// </summary>
    private ConcurrentDictionary<string, StreamSet> pendingUpdates = new ConcurrentDictionary<string, StreamSet>();
    /// <summary>
    /// A fresh GUID string per instance, used only as the refresh-all marker key in pendingUpdates.
    /// </summary>
    private string refreshAllKey = Guid.NewGuid().ToString();
    /// <summary>
    /// Auto-reset, so several Set calls made before the worker waits wake it only once. One
    /// DetachToolbox pass then handles everything queued.
    /// </summary>
    private AutoResetEvent updateSignal = new AutoResetEvent(false);
    /// <summary>
    /// Default 50 ms. The worker sleeps this long before each wait unless
    /// InstantTraceGraphHostUpdates is on, so bursts of requests fold into one pass.
    /// </summary>
    private TimeSpan statUpdateDebounceWait = TimeSpan.FromMilliseconds(50.0);
    public TimeSpan StatUpdateDebounceWait
    {
        get
        {
            return this.statUpdateDebounceWait;
        }
        set
        {
            this.statUpdateDebounceWait = value;
        }
    }

    /// <summary>
    /// Only stored and returned by SetCurrentPollPeriod and GetCurrentPollPeriod.
    /// </summary>
    private TimeSpan storedTimeSpan;
    /// <summary>
    /// DetachToolbox sets it to the largest CurrentData.Maximum among the rows, and OpenStore
    /// passes it to OrderXmlFile.
    /// </summary>
    public float jz;
    /// <summary>
    /// async void: failures go to FireEngineException. Cancellation is ignored, and the local ID is already
    /// set by then.
    /// </summary>
    public override async void RecurseTree(string newConfigurationID)
    {
        try
        {
            this.configurationID = newConfigurationID;
            await this.summary.SetConfigIDAsync(newConfigurationID).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            this.FireEngineException(ex);
        }
        
    }
    public override TimeSpan GetCurrentPollPeriod()
    {
        return this.storedTimeSpan;
    }
    public override void SetCurrentPollPeriod(TimeSpan value)
    {
        this.storedTimeSpan = value;
    }
    public async Task AddStub()
    {
        // Awaits DisconnectBuilder for each summary host in turn, so a row is ensured per host. An
        // exception stops the loop at that host. Unlike UncheckDevice, nothing is added to the
        // summary.
        foreach (var host in summary.Hosts)
        {
            await DisconnectBuilder(host.CollectorID, host.HostID).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Raised by DisposeLine with the old and new names when the summary is renamed.
    /// </summary>
    public event NodeSite ExtractMethod;
    /// <summary>
    /// Raised by ConnectOutline with the TargetHostChanged args, whether or not a row matched.
    /// </summary>
    public event XmlFileList ReduceFunction;
    /// <summary>
    /// Occurs when a host row is changed for this psng.
    /// </summary>
    public event TreeNodeScope QuoteNode;
    /// <summary>
    /// Raised by ViewConfig after matching rows are updated, even when no row matched.
    /// </summary>
    public event Action<IConfigurationChangedArgs> UpdateAction;
    
    // End Variable Definitions
    // Properties
    private DiskContext tgvmCollection;
    public override DiskContext DriveGroup
    {
        get
        {
            // Assigned once in the constructor, after the optional host load has started.
            return this.tgvmCollection;
        }
        protected set
        {
            this.tgvmCollection = value;
        }
    }
    private LicenseStatusMode effectiveMode;
    public LicenseStatusMode EffectiveMode
    {
        get
        {
            // Set once in the constructor from licenseMode and passed on to the DiskContext.
            return this.effectiveMode;
        }
        private set
        {
            this.effectiveMode = value;
        }
    }

    private ConnectionAttribute currentSort;
    public ConnectionAttribute CurrentSort
    {
        get
        {
            // Changed only by CloneMenu. ViewVector reads this and CurrentSortAscending to sort
            // again.
            return this.currentSort;
        }
        private set
        {
            this.currentSort = value;
        }
    }
    private bool currentSortAscending;
    /// <summary>
    /// Gets the sort direction for the current sort column.
    /// </summary>
    /// <value><c>true</c> if the current <see cref="CurrentSort">sort column</see> is ascending; otherwise, <c>false</c>.</value>
    public bool CurrentSortAscending
    {
        get
        {
            return this.currentSortAscending;
        }
        private set
        {
            this.currentSortAscending = value;
        }
    }
    /// <summary>
    /// Gets whether this psng is tracing all targets
    /// </summary>
    /// <value><c>true</c> if this psng is tracing all targets; otherwise, <c>false</c>.</value>
    public bool IsAllTargets
    {
        get
        {
            
            // Read straight from the summary. LoadBuilder uses it to decide whether to sync rows
            // with the running collectors.
            return this.summary.IsAllTargets;
        }
    }
    public string Name
    {
        get
        {
            // With no summary, the getter returns an empty string and the setter does nothing.
            if (this.summary != null)
            {
                return this.summary.Name;
            }
            return "";
        }
        set
        {
            if (this.summary != null)
            {
                this.summary.Name = value;
            }
        }
    }
    public string UniqueID
    {
        get
        {
            return this.summary.UniqueID;
        }
    }

    // End Properties
    // Methods
    private void ConnectOutline(ITargetHostChangedArgs args)
    {
        // Handles summary.TargetHostChanged. It finds the row for the collector and host, copies
        // the new IP address into it, and schedules a HostIPChanged change on the render queue.
        // Before ReplaceDisk has run the scheduler is null, so the IP is updated but no change is
        // applied.
        LineConverter summaryItemChange = new LineConverter();
        summaryItemChange.Change = SummaryChangeType.HostIPChanged;
        StreamSet streamSet = this.items.SingleOrDefault(channel => 
        MemoryAttribute.HideDevice(channel.CollectorID, args.CollectorID) && channel.kr.HostID == args.HostID);
        if (streamSet != null)
        {
            streamSet.kr.IPAddress = args.IPAddress;
            summaryItemChange.TargetItem = streamSet;
            // The delegate is copied to a local before the null check, so the value tested is the
            // one invoked. The lambda captures summaryItemChange, and applyItemChange runs later
            // on the render queue.
            CommandSerializer schedule = this.scheduleInRenderQueue;
            if (schedule != null)
            {
                schedule(delegate
                {
                    this.applyItemChange(summaryItemChange);
                });
            }
        }
        XmlFileList xmlFileList = this.ReduceFunction;
        if (xmlFileList != null)
        {
            xmlFileList(args);
        }
    }

    public void PrintIcon()
    {
        // Only one worker may exist; a second call throws.
        if (this.started)
        {
            throw new Exception(StreamEventArgs.HideDevice(2615));
        }
        this.started = true;
        // LongRunning asks the scheduler for a dedicated thread, because ReduceControl blocks
        // until Dispose.
        Task.Factory.StartNew(new Action(this.ReduceControl), TaskCreationOptions.LongRunning);
    }
    public void ReplaceDisk(CommandSerializer scheduleActionInRenderQueue, ReferenceOptions applyChange, Action afterChanges)
    {
        // May be called only once; a second call throws. It creates the pendingChanges queue that
        // NavigateTreeNode and ClearDialog depend on.
        if (this.scheduleInRenderQueue != null)
        {
            throw new Exception(StreamEventArgs.HideDevice(2678));
        }
        this.scheduleInRenderQueue = scheduleActionInRenderQueue;
        this.applyItemChange = applyChange;
        this.changesApplied = afterChanges;
        this.pendingChanges = new ConcurrentQueue<LineConverter>();
        // From here on, every QuoteNode raise is also queued for the render queue. Dispose removes
        // this handler only when pendingChanges exists.
        this.QuoteNode += new PaneSettings.TreeNodeScope(this.NavigateTreeNode);
    }
    private void NavigateTreeNode(LineConverter itemChange)
    {
        // ClearDialog passes null to schedule another flush without queuing a change.
        if (itemChange != null)
        {
            this.pendingChanges.Enqueue(itemChange);
        }
        if (this.scheduleInRenderQueue != null)
        {
            // Only the caller that moves flushScheduled from 0 to 1 schedules ClearDialog. For
            // example, if three changes arrive before a flush runs, the first schedules it and the
            // next two only enqueue, and one ClearDialog applies all three.
            if (System.Threading.Interlocked.CompareExchange(ref this.flushScheduled, 1, 0) == 0)
            {
                CommandSerializer schedule = this.scheduleInRenderQueue;
                if (schedule == null)
                {
                    return;
                }
                schedule(delegate
                {
                    this.ClearDialog();
                });
            }
        }
    }
    private async void RebuildDockingPane()
    {
        // Runs from the constructor without being awaited. Exceptions from AddStub are caught here
        // and passed to FireEngineException, because an async void method has no task to carry
        // them.
        try
        {
            await this.AddStub().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this.FireEngineException(ex);
        }
        
    }


    private int CheckDirectory(IHost host, string collectorID)
    {
        // Serves as DriveGroup.ky. NavigateRegistry throws for an empty collector ID or host ID 0,
        // so such calls fail instead of returning 0.
        StreamSet streamSet = this.NavigateRegistry(collectorID, host.HostID);
        Nullable<int> hop;
        if (streamSet == null)
        {
            hop = default(Nullable<int>);
        }
        else
        {
            StreamList streamList = streamSet.CurrentData;
            if (streamList == null)
            {
                hop = default(Nullable<int>);
            }
            else
            {
                hop = new Nullable<int>((int)streamList.Hop);
            }
        }
        // Returns 0 when there is no row or the row has no CurrentData; otherwise it returns the
        // row's Hop cast to int.
        if (hop.HasValue == false)
        {
            return 0;
        }
        return hop.GetValueOrDefault();
    }
    private void ReduceGroup(ActivityType activity)
    {
        // Runs on DriveGroup.JoinBookmark and acts only when DriveGroup has no time graphs. Change
        // mode switches to Labeling, the default mode turns live scrolling on, and other modes are
        // left as they are.
        bool noTimeGraphs = !this.DriveGroup.HasTimeGraphs;
        if (noTimeGraphs)
        {
            if (this.WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Change)
            {
                this.WorkingSetSource.InteractionMode = CoreLib.ProcessTree.PathOptions.Labeling;
            }
            else if (this.WorkingSetSource.InteractionMode == default(ProcessTree.PathOptions))
            {
                this.WorkingSetSource.IsLiveScrolling = true;
            }
        }
    }
    private void ViewConfig(IConfigurationChangedArgs args)
    {
        // Rows chosen by the collector match and the ProcessConverter.HideDevice check get the new
        // configuration name, and each is sent through FormatDeployment as HostUpdated.
        foreach (StreamSet item in this.items.Where(channel => 
        MemoryAttribute.HideDevice(channel.CollectorID, args.CollectorID) && ProcessConverter.HideDevice(channel.CurrentData.ConfigName, args.ConfigurationName)))
        {
            item.CurrentData.ConfigName = args.ConfigurationName;
            this.FormatDeployment(item);
        }
        Action<IConfigurationChangedArgs> handler = this.UpdateAction;
        if (handler != null)
        {
            handler(args);
        }
    }
    private void ShowConfig(ICollectorStatusEventArgs args)
    {
        // Rows already at the new status are skipped, so only real status changes raise a
        // HostUpdated notification.
        foreach (StreamSet item in this.items.Where(channel => 
        MemoryAttribute.HideDevice(channel.CollectorID, args.CollectorID) && !(channel.CurrentData.CollectorStatus == args.NewStatus)))
        {
            item.CurrentData.CollectorStatus = args.NewStatus;
            this.FormatDeployment(item);
        }
    }
    private void DisposeLine(string oldName, string newName)
    {
        // Passes the summary rename on to ExtractMethod subscribers.
        NodeSite nodeSite = this.ExtractMethod;
        if (nodeSite != null)
        {
            nodeSite(oldName, newName);
        }
    }
    private void CheckSymbol(IHostNameResolutionArgs args)
    {
        // On name resolution it calls RemoveForm with no stat. Only the per-host check runs, and a
        // notification follows only if that check reports a change.
        StreamSet streamSet = this.NavigateRegistry(args.CollectorID, args.HostID);
        if (streamSet != null)
        {
            this.RemoveForm(streamSet, null);
        }
    }
    private async void BatchBuildImage(ISummaryChangedEventArgs args)
    {
        try
        {
            // Collects the rows affected by SummaryChanged and then raises QuoteNode once per row
            // with the args' change type. HostUpdated and HostRemoved are tested before the
            // host-ID and collector-ID cases, so those two types never fall through to the generic
            // match.
            var changedItems = new List<StreamSet>();
            if (args.ChangeType == SummaryChangeType.HostUpdated)
            {
                // Ensures a row exists for the updated host through the async lookup by collector
                // ID.
                var streamSet = await this.DisconnectBuilder(args.CollectorID, args.HostID).ConfigureAwait(false);
                changedItems.Add(streamSet);
            }
            else if (args.ChangeType == SummaryChangeType.HostRemoved)
            {
                this.items.GetItems().ForEach(item =>
                {
                    // Removed rows keep their collectors open, because closeCollector is false.
                    if (item.kr.HostID == args.HostID && MemoryAttribute.HideDevice(item.CollectorID, args.CollectorID))
                    {
                        this.InsertBuilder(item, false);
                        changedItems.Add(item);
                    }
                });
            }
            else if (args.HostID > 0)
            {
                // For other change types that carry a host, only that host's row on the collector
                // is affected.
                StreamSet match = this.items.SingleOrDefault(item => item.kr.HostID == args.HostID && MemoryAttribute.HideDevice(item.CollectorID, args.CollectorID));
                if (match != null)
                {
                    changedItems.Add(match);
                }
            }
            else if (string.IsNullOrEmpty(args.CollectorID) == false)
            {
                // With no host ID but a collector ID, every row on that collector is affected.
                changedItems = this.items.Where(item => MemoryAttribute.HideDevice(item.CollectorID, args.CollectorID));
            }
            if (this.QuoteNode != null)
            {
                foreach (StreamSet item in changedItems)
                {
                    this.QuoteNode?.Invoke(new LineConverter
                    {
                        TargetItem = item,
                        Change = args.ChangeType
                    });
                }
            }
        }
        catch (Exception ex)
        {
            this.FireEngineException(ex);
        }
        
    }

    public void CopyBookmark(string sessionID)
    {
        try
        {
            // Cancellation from the summary is ignored; any other exception reaches the caller.
            this.summary.RemoveAllHostsFromSession(sessionID);
        }
        catch (OperationCanceledException)
        {
        }
    }
    public void CheckAspect(StreamSet item)
    {
        // Asks the summary to drop the host; the row is not removed from items here. A null item
        // is ignored.
        if (item != null)
        {
            this.summary.RemoveHost(item.CollectorID, item.kr.HostID);
        }
    }
    private void InsertBuilder(StreamSet item, bool closeCollector)
    {
        // Only a true closeCollector closes the collector; the row is removed either way.
        if (closeCollector)
        {
            item.Collector.Close(false);
        }
        this.items.Remove(item);
    }
    private void CleanMemory()
    {
        // A full refresh is queued only in modes whose visible window does not follow live data on
        // its own. It happens in Docking or Change, or in the default or Labeling mode with
        // live scrolling off.
        if (this.WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Docking || this.WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Change || ((this.WorkingSetSource.InteractionMode == default(ProcessTree.PathOptions) || this.WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Labeling) && this.WorkingSetSource.IsLiveScrolling == false))
        {
            // TryAdd returns false when the marker is already pending, but Set still runs, so the
            // worker always wakes.
            this.pendingUpdates.TryAdd(this.refreshAllKey, null);
            this.updateSignal.Set();
        }
    }
    private void SplitResource()
    {
        // Handles WorkingSetSource.EnableEditor: it always requests a refresh of every row.
        this.pendingUpdates.TryAdd(this.refreshAllKey, null);
        this.updateSignal.Set();
    }
    private void SearchClient()
    {
        // Handles WorkingSetSource.OrderXmlFile: it requests a full refresh only while live
        // scrolling is on.
        if (this.WorkingSetSource.IsLiveScrolling)
        {
            this.pendingUpdates.TryAdd(this.refreshAllKey, null);
            this.updateSignal.Set();
        }
    }
    private void ReplaceDockingPane(ITraceEventArgs args)
    {
        // Host ID 0 is filtered out here, since NavigateRegistry would throw for it.
        if (args.HostID != 0)
        {
            StreamSet streamSet = this.NavigateRegistry(args.CollectorID, args.HostID);
            if (streamSet != null)
            {
                // MostRecentTrace moves to the event's trace date when the DiskInfo.HideDevice
                // check holds for the current value and the new date.
                if (DiskInfo.HideDevice(this.WorkingSetSource.MostRecentTrace, args.TraceDate))
                {
                    this.WorkingSetSource.MostRecentTrace = args.TraceDate;
                }
                // A single-row stat refresh is queued only when InstantTraceGraphHostUpdates is
                // on. DriveGroup.DisposeLine is called either way.
                if (this.WorkingSetSource.InstantTraceGraphHostUpdates)
                {
                    this.pendingUpdates.TryAdd(streamSet.UniqueID, streamSet);
                    this.updateSignal.Set();
                }
                this.DriveGroup.DisposeLine(args, true);
            }
        }
    }
    async public Task<ICollector> FreeEmulator(string sentinelName, string target, TimeSpan interval, long option)
    {
        // Creates the trace on the sentinel through the ping server and loads the collector it
        // names. UncheckDevice then ensures a row and adds the host to the summary.
        var name = await this._pingServer.CreateNewTraceOnSentinel(sentinelName, target, interval, option, false).ConfigureAwait(false);
        var collector = await this._pingServer.GetCollectorByIDAsync(name).ConfigureAwait(false);
        await this.UncheckDevice(collector.CollectorID, collector.TargetHost.HostID).ConfigureAwait(false);
        return collector;
    }
    async public Task<ICollector> SearchTemplate(string target, string hostName, IPAddress address, string configuration, TimeSpan interval, bool startNow = true)
    {
        // Same flow as FreeEmulator, but the trace is created directly with an address, host name
        // and configuration, and startNow is passed through.
        var name = await this._pingServer.CreateNewTraceAsync(target, address, hostName, configuration, interval, null, startNow).ConfigureAwait(false);
        var collector = await this._pingServer.GetCollectorByIDAsync(name).ConfigureAwait(false);
        await this.UncheckDevice(collector.CollectorID, collector.TargetHost.HostID).ConfigureAwait(false);
        return collector;
    }
    async public Task<StreamSet> UncheckDevice(string collectorID, int hostID)
    {
        var result = await DisconnectBuilder(collectorID, hostID).ConfigureAwait(false);

        // The host is added to the summary only when a row was found or created; for an unknown
        // collector ID this returns null.
        if (result != null)
        {
            summary.AddHost(collectorID, hostID);
        }

        return result;
    }
    async private Task<StreamSet> DisconnectBuilder(string collectorID, int hostID)
    {
        StreamSet streamSet = null;
        // Returns null when the ping server has no collector for the ID. A null host from GetHost
        // makes the other overload fall back to the collector's target host.
        var collector = await this._pingServer.GetCollectorByIDAsync(collectorID).ConfigureAwait(false);
        if (collector != null)
        {
            var host = collector.GetHost(hostID);
            streamSet = this.DisconnectBuilder(collector, host);
        }
        return streamSet;
    }
    private StreamSet DisconnectBuilder(ICollector collector, IHost targetHost)
    {
        // Gets or creates the row for a collector and host. nowUpdateStats is true when the host
        // used is the collector's target host, whether it was given or chosen by fallback.
        StreamSet result = null;
        if (collector == null)
        {
            return null;
        }
        var host = targetHost;
        var nowUpdateStats = false;

        if (host == null)
        {
            host = collector.TargetHost;
            nowUpdateStats = true;
        }
        else
        {
            nowUpdateStats = collector.TargetHost == host;
        }

        if (host != null)
        {
            // An empty collector ID or host ID 0 throws, matching the checks in NavigateRegistry.
            if (string.IsNullOrEmpty(collector.CollectorID))
            {
                throw new Exception(StreamEventArgs.HideDevice(2753));
            }

            if (host.HostID == 0)
            {
                throw new Exception(StreamEventArgs.HideDevice(2848));
            }

            var name = collector.GetConfigurationName();
            var status = collector.GetStatus();
            var sentinelName = collector.GetSentinelName();

            // Existing rows are matched here on session ID and host ID, while lookups elsewhere
            // match on collector ID and host ID. The factory builds a new StreamSet from the
            // configuration name, status and sentinel name read above.
            result = items.EnsureSingle(sn => MemoryAttribute.HideDevice(sn.SessionID, collector.SessionID) && sn.kr.HostID == host.HostID, () => new[] {
                new StreamSet(host, collector, nowUpdateStats, name, status, sentinelName)

            }).FirstOrDefault();

            // Advances MostRecentTrace to the end of the collector's data when the
            // DiskInfo.HideDevice check holds.
            if (DiskInfo.HideDevice(WorkingSetSource.MostRecentTrace, collector.GetDataTemporals().End))
            {
                WorkingSetSource.MostRecentTrace = collector.GetDataTemporals().End;
            }
        }

        return result;
    }

    public void ReduceStub(StreamSet item)
    {
        // Start, Pause and Close act on the row's collector only; the row stays in items.
        item.Collector.Start();
    }
    public void DeleteWindow(StreamSet item)
    {
        item.Collector.Pause();
    }
    public void PrintPartition(StreamSet item)
    {
        item.Collector.Close(false);

        // After the collector closes, the row's kr is handed to DriveGroup.AddStub. The row itself
        // remains in the list.
        DriveGroup.AddStub( item.kr );
    }
    public bool UpdateServer(string collectorID)
    {
        // True if any row belongs to the collector, whatever its host.
        return this.items.Any((StreamSet psng) => MemoryAttribute.HideDevice(psng.CollectorID, collectorID));
    }

    public ClientSet AllocateFile(int hostID, string collectorID)
    {
        // The arguments are host ID then collector ID, the reverse of NavigateRegistry. It throws
        // when no row exists.
        StreamSet streamSet = this.NavigateRegistry(collectorID, hostID);
        if (streamSet != null)
        {
            return this.AllocateFile(streamSet);
        }
        throw new Exception(StreamEventArgs.HideDevice(2933));
    }
    public void DisableProject(ICollector collector, IHost host)
    {
        // Does nothing when no row matches; otherwise the row's collector re-resolves the host's
        // DNS name.
        StreamSet streamSet = this.NavigateRegistry(collector.CollectorID, host.HostID);
        if (streamSet != null)
        {
            streamSet.Collector.ReResolveDnsName(host.HostID);
        }
    }
    public void ConnectEmulator(ICollector collector, IHost host, string newName)
    {
        // Does nothing when no row matches; otherwise the rename goes through the row's collector.
        StreamSet streamSet = this.NavigateRegistry(collector.CollectorID, host.HostID);
        if (streamSet != null)
        {
            streamSet.Collector.RenameHost(host.HostID, newName);
        }
    }
    public ClientSet AllocateFile(StreamSet item)
    {
        return this.AllocateFile(item.Collector, item.kr);
    }
    public ClientSet AllocateFile(ICollector collector, IHost host)
    {
        // The model comes from DriveGroup.NavigateTreeNode. Its time range is then set from its
        // own collector's data: End becomes MostRecentTime and Start becomes OldestPossibleTime.
        var model = this.DriveGroup.NavigateTreeNode(host, collector.CollectorID);
        var dataTemporals = model.Collector.GetDataTemporals();
        model.MostRecentTime = dataTemporals.End;
        model.OldestPossibleTime = dataTemporals.Start;
        return model;
    }
    public StreamSet NavigateRegistry(string collectorID, int hostID)
    {
        // Returns null when no row matches, but throws for an empty collector ID or host ID 0.
        if (string.IsNullOrEmpty(collectorID))
        {
            throw new Exception(StreamEventArgs.HideDevice(2964));
        }
        if (hostID == 0)
        {
            throw new Exception(StreamEventArgs.HideDevice(3081));
        }
        try
        {
            // SingleOrDefault throws InvalidOperationException when two rows match. That exception
            // is wrapped with the collector and host in the message.
            return this.items.SingleOrDefault(channel => MemoryAttribute.HideDevice(channel.CollectorID, collectorID) && channel.kr.HostID == hostID);
        }
        catch (InvalidOperationException ex)
        {
            throw new Exception(string.Format(StreamEventArgs.HideDevice(3176), collectorID, hostID), ex);
        }
    }
    public override void Dispose()
    {
        // Cancel comes before Set, so the worker wakes from WaitOne, sees the cancellation and
        // returns. If it is in the debounce sleep, the event stays set and its next wait returns
        // at once.
        this.cancellation.Cancel();
        this.updateSignal.Set();
        // Removes every summary handler that the constructor added.
        this.summary.TraceHopEvent -= new PcitureFactory(this.ReplaceDockingPane);
        this.summary.HostNameResolved -= new AssemblyType(this.CheckSymbol);
        this.summary.SummaryChanged -= new FunctionStack(this.BatchBuildImage);
        this.summary.TargetHostChanged -= new XmlFileList(this.ConnectOutline);
        this.summary.SummaryRenamed -= new NodeSite(this.DisposeLine);
        this.summary.CollectorConfigurationChanged -= new BitmapDesigner(this.ViewConfig);
        this.summary.CollectorStatusChanged -= new ConfigSerializer(this.ShowConfig);
        if (this.pendingChanges != null)
        {
            this.QuoteNode -= new PaneSettings.TreeNodeScope(this.NavigateTreeNode);
        }
        if (DomainInvoker.HideDevice(summary) != null)
        {
            this.summary.Dispose();
        }
        base.Dispose();
    }
    public void LoadBuilder()
    {
        // Works only when tracing all targets. It first removes rows whose collectors are Closed,
        // without closing them, and then ensures a row for each running collector that has none.
        // Hosts added this way are not added to the summary.
        if (this.IsAllTargets)
        {
            this.items.Where(channel => channel.CurrentData.CollectorStatus == CollectorStatus.Closed).ForEach(new Action<StreamSet>(this.UpdateBitmap));
            string[] runningIDs = _pingServer.GetRunningCollectorsIDs();
            int i = 0;
            while (i < (int)PcitureContext.HideDevice(runningIDs))
            {

                var collectorID = runningIDs[i];
                // Matches on the row's Collector.CollectorID, and the collector is fetched
                // synchronously.
                StreamSet existing = this.items.SingleOrDefault(channel => MemoryAttribute.HideDevice(channel.Collector.CollectorID, collectorID));
                if (existing == null)
                {
                    var collector = _pingServer.GetCollectorByID(collectorID);
                    if (collector != null)
                    {
                        DisconnectBuilder(collector, collector.TargetHost);
                    }
                }
                i++;
            }
        }
    }

    public void DisconnectIcon()
    {
        // Marks a full refresh and runs DetachToolbox on the caller's thread instead of waking the
        // worker.
        this.pendingUpdates.TryAdd(this.refreshAllKey, null);
        this.DetachToolbox();
    }
    public void DeployMethod()
    {
        // Requests a full refresh from the worker thread.
        this.pendingUpdates.TryAdd(this.refreshAllKey, null);
        this.updateSignal.Set();
    }
    public void DetachToolbox()
    {
        // Drains pendingUpdates into a list of rows to recompute. Removing the marker is tried on
        // every pass before the current key, so a marker present at the start wins on the first
        // pass: every row is taken and the dictionary is cleared. Otherwise each entry is removed
        // and its row collected.
        StreamSet streamSet = null;
        List<StreamSet> matchingStreams = new List<StreamSet>();
        using (IEnumerator<KeyValuePair<string, StreamSet>> enumerator = this.pendingUpdates.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                KeyValuePair<string, StreamSet> current = enumerator.Current;
                if (this.pendingUpdates.TryRemove(this.refreshAllKey, out streamSet))
                {
                    matchingStreams = this.items.GetItems();
                    this.pendingUpdates.Clear();
                    break;
                }
                if (this.pendingUpdates.TryRemove(current.Key, out streamSet))
                {
                    matchingStreams.Add(streamSet);
                }
            }
        }
        foreach (StreamSet channel in matchingStreams)
        {
            DateTime dateTime = this.WorkingSetSource.FocusLeftTime;
            DateTime dateTime2 = this.WorkingSetSource.FocusRightTime;
            // In Docking mode the window starts at DateTime.MinValue, so stats cover all data
            // up to the right focus edge.
            if (this.WorkingSetSource.InteractionMode == CoreLib.ProcessTree.PathOptions.Docking)
            {
                dateTime = DateTime.MinValue;
            }
            ICollector collector = channel.Collector;
            var id = new int[]
            {
                channel.kr.HostID 
            };
            // Stats are requested for this single host over the focus window.
            IRouteHostStats routeHostStatsByHostIDs = collector.GetTraceStatsByHostIDs(id, dateTime, dateTime2, ColDefs.StatDefs.CopyPage());
            // Rows of closed collectors that return no stats are skipped.
            if (routeHostStatsByHostIDs == null)
            {
                if (channel.Collector.GetStatus() == CollectorStatus.Closed)
                {
                    continue;
                }
            }
            // Checked after each stats query, so Dispose stops the pass midway and skips the max
            // and sort steps.
            if (this.cancellation.IsCancellationRequested)
            {
                return;
            }
            if (routeHostStatsByHostIDs != null)
            {
                IRouteHostStat[] stats = routeHostStatsByHostIDs.Stats;
                Nullable<int> statCount;
                if (stats == null)
                {
                    statCount = default(Nullable<int>);
                }
                else
                {
                    statCount = new Nullable<int>(stats.Length);
                }
                // Stats are applied only when exactly one stat comes back. The column stat defs
                // are attached first, and the hop number is read from them in RemoveForm.
                int num = 1;
                if (statCount.GetValueOrDefault() == num && statCount.HasValue)
                {
                    routeHostStatsByHostIDs.SetStatDefs(this.ColDefs.StatDefs);
                    this.RemoveForm(channel, routeHostStatsByHostIDs.Stats[0]);
                }
            }
        }
        // After any row was processed, jz is set to the largest Maximum over all rows. Rows that
        // pass OpenStore against it get a HostUpdated notification, and the current sort is
        // applied again.
        if (matchingStreams.Any<StreamSet>())
        {
            float num2 = this.items.Max((channel) => channel.CurrentData.Maximum);
            if (num2 != this.jz)
            {
                this.jz = num2;
            }
            this.items.Where(new Func<StreamSet, bool>(this.OpenStore)).ForEach(new Action<StreamSet>(this.ChangeAssembly));
            this.ViewVector();
        }
    }
    private void UpdateBitmap(StreamSet item)
    {
        // Used by LoadBuilder for closed rows; the collector is left open.
        this.InsertBuilder(item, false);
    }
    private bool OpenStore(StreamSet item)
    {
        return item.CurrentData.OrderXmlFile(this.jz);
    }
    private void ChangeAssembly(StreamSet item)
    {
        this.FormatDeployment(item);
    }
    private void ReduceControl()
    {
        // The event is never set, so WaitOne with a timeout acts as a plain sleep of the debounce
        // time.
        Utils.SetCurrentThreadName.Set(StreamEventArgs.HideDevice(3291));
        ManualResetEvent manualResetEvent = new ManualResetEvent(false);
        while (!this.cancellation.IsCancellationRequested)
        {
            // The loop sleeps, then waits for a signal. With the 50 ms default, requests that
            // arrive during the sleep leave updateSignal set, and one DetachToolbox pass then
            // handles them all.
            if (this.StatUpdateDebounceWait.Ticks > 0L)
            {
                if (this.WorkingSetSource.InstantTraceGraphHostUpdates == false)
                {
                    manualResetEvent.WaitOne(this.StatUpdateDebounceWait);
                }
            }
            this.updateSignal.WaitOne();
            // Dispose sets the signal after cancelling, so the loop ends here without a final
            // pass.
            if (this.cancellation.IsCancellationRequested)
            {
                return;
            }
            this.DetachToolbox();
        }
    }

    private void FormatDeployment(StreamSet item)
    {
        // Does nothing when QuoteNode has no subscribers. Otherwise the row is sent as
        // HostUpdated, which after ReplaceDisk also queues it for the render queue.
        var ev = QuoteNode;
        if (ev == null)
        {
            return;
        }
        ev(new LineConverter()
        {
            TargetItem = item,
            Change = SummaryChangeType.HostUpdated
        });
    }
    public void RemoveForm(StreamSet item, IRouteHostStat stat)
    {
        bool flag = false;
        bool flag2 = false;
        var streamList = item.CurrentData;
        // The hop number comes from the stat's defs and is 0 when the stat or its defs are null,
        // as with CheckSymbol's call.
        ushort num = stat != null && stat.StatDefs != null ? stat.StatDefs.HostHopNumber[stat, 0] : (ushort)0;

        if (item.kr != null)
        {
            // The HideDevice check runs only when kr is set. Its result and LoadPackage's result
            // are combined with a non-short-circuit OR, so the row is notified once if either
            // reports a change.
            flag2 = streamList.HideDevice(num, item.kt, item.kr);
        }
        if (stat != null)
        {
            flag = streamList.LoadPackage(stat);
            // Hop is overwritten only when a stat was supplied.
            streamList.Hop = num;
        }
        if (flag | flag2)
        {
            this.FormatDeployment(item);
        }
    }
    public void ViewVector()
    {
        // Nothing is sorted until CloneMenu has chosen a column.
        if (this.CurrentSort != null)
        {
            this.CloneMenu(this.CurrentSort, this.CurrentSortAscending);
        }
    }
    public void CloneMenu(ConnectionAttribute sortColumn, bool ascending)
    {
        // CurrentSort becomes sortColumn when ActivatorConverter.HideDevice returns null for it,
        // and a new DeploymentFactory otherwise.
        this.CurrentSort = ((ActivatorConverter.HideDevice(sortColumn) == null) ? sortColumn : new DeploymentFactory());
        this.CurrentSortAscending = ascending;
        if (this.CurrentSort != null)
        {
            string[] array = FunctionInvoker.HideDevice(3);
            array[0] = StreamEventArgs.HideDevice(1802);
            array[1] = StreamEventArgs.HideDevice(3344);
            array[2] = StreamEventArgs.HideDevice(3349);
            // The comparer list starts with sortColumn, followed by the three named columns from
            // ColDefs, skipping missing ones and the sort column itself, and ends with a
            // ToolbarEventArgs. ToolboxFactory receives them in that order along with the
            // direction.
            List<IComparer<StreamList>> list = new List<IComparer<StreamList>>
            {
                sortColumn
            };
            string[] array2 = array;
            int i = 0;
            while (i < (int)PcitureContext.HideDevice(array2))
            {
                string columnName = array2[i];
                ConnectionAttribute column = this.ColDefs.UnregisterServer(columnName);
                if (column != null && sortColumn != column)
                {
                    list.Add(column);
                }
                i++;
            }
            list.Add(new ToolbarEventArgs());
            // CopyPage is raised only when items.Sort returns true.
            if (this.items.Sort(new ToolboxFactory (list, ascending)))
            {
                CopyPage?.Invoke(this);
            }
        }
    }
    private void ClearDialog()
    {
        // Runs on the render queue. It applies every queued change, then calls changesApplied once
        // for the batch.
        while (this.pendingChanges.Any<LineConverter>())
        {
            LineConverter change;
            if (this.pendingChanges.TryDequeue(out change))
            {
                this.applyItemChange(change);
            }
        }
        this.changesApplied();
        // After the flag resets, changes queued between the drain and the reset saw the flag still
        // at 1 and did not schedule a flush. The re-check below schedules one for them.
        System.Threading.Interlocked.CompareExchange(ref this.flushScheduled, 0, 1);
        if (this.pendingChanges.Any<LineConverter>())
        {
            this.NavigateTreeNode(null);
        }
    }

    /// <summary>
    /// Assigned in the constructor. Name is the only member here that handles it being null.
    /// </summary>
    private ISummary summary;
    /// <summary>
    /// This field and the next three are set together by ReplaceDisk; this one stays null until
    /// then.
    /// </summary>
    private CommandSerializer scheduleInRenderQueue;
    private ReferenceOptions applyItemChange;
    private ConcurrentQueue<LineConverter> pendingChanges;
    private Action changesApplied;
    /// <summary>
    /// Holds 0 or 1 and is changed only with Interlocked. It is 1 while a ClearDialog is scheduled
    /// or running.
    /// </summary>
    private int flushScheduled;
    /// <summary>
    /// Guards PrintIcon so only one worker thread is started.
    /// </summary>
    private bool started;

    // Constructor
    public PaneSettings(IPingServer pingServer, ISummary summary, DisplaySettings displaySettings, GeneralSettings generalSettings, AssemblySettings columnSettings, LicenseStatusMode licenseMode, bool loadHosts = false)
        : base(pingServer, displaySettings, generalSettings)
    {
        this._pingServer = pingServer;

        this.summary = summary;
        this.EffectiveMode = licenseMode;
        this.configurationID = this.summary.ConfigurationID;
        // ColDefs holds what EnableEditor returns, while DefaultColDefs keeps the columnSettings
        // object itself.
        this.ColDefs = columnSettings.EnableEditor();
        this.DefaultColDefs = columnSettings;
        // Starts loading hosts without awaiting it, so this can still be running after the
        // constructor returns. Errors go to FireEngineException.
        if (loadHosts)
        {
            RebuildDockingPane();
        }
        // The DiskContext gets CheckDirectory as its hop lookup, sends errors to
        // FireEngineException and calls ReduceGroup on JoinBookmark.
        this.DriveGroup = new DiskContext(pingServer, this, true, this.EffectiveMode);
        this.DriveGroup.ky = new DiskContext.BookmarkAttribute(this.CheckDirectory);
        this.DriveGroup.UnregisterServer += new PaneEventArgs(this.FireEngineException);
        this.DriveGroup.JoinBookmark += new Action<ActivityType>(this.ReduceGroup);
        // Each of these summary subscriptions is removed again in Dispose.
        this.summary.TraceHopEvent += new PcitureFactory(this.ReplaceDockingPane);
        this.summary.HostNameResolved += new AssemblyType(this.CheckSymbol);
        this.summary.TargetHostChanged += new XmlFileList(this.ConnectOutline);
        this.summary.SummaryChanged += new FunctionStack(this.BatchBuildImage);
        this.summary.SummaryRenamed += new NodeSite(this.DisposeLine);
        this.summary.CollectorConfigurationChanged += new BitmapDesigner(this.ViewConfig);
        this.summary.CollectorStatusChanged += new ConfigSerializer(this.ShowConfig);

        // WorkingSetSource events become refresh requests: CopyPage depends on the mode,
        // EnableEditor always refreshes, and OrderXmlFile refreshes only during live scrolling.
        this.WorkingSetSource.CopyPage += new Action(this.CleanMemory);
        this.WorkingSetSource.EnableEditor += new Action(this.SplitResource);
        this.WorkingSetSource.OrderXmlFile += new Action(this.SearchClient);
    }
    // End Constructor

    public delegate void CommandSerializer(Action scheduleActionInRenderQueue);
    /// <summary>
    /// ClearDialog calls it once per dequeued change, and ConnectOutline's scheduled action calls
    /// it for an IP change.
    /// </summary>
    public delegate void ReferenceOptions(LineConverter summaryItemChange);
    /// <summary>
    /// The type of QuoteNode. ReplaceDisk subscribes NavigateTreeNode with it.
    /// </summary>
    public delegate void TreeNodeScope(LineConverter itemChange);
}
}
