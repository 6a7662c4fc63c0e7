using Remoting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Persistence;
using CoreLib;

namespace Seldevel.Controller 
{
    /// <summary>
    /// Proxy for a collector that exists on the server. 
    /// This is like a windows "file handle", it only refers to an existing 
    /// object on the other host (some uint id), and the property get/set
    /// functions in this class pass the method call to the other side.
    /// </summary>
    [ConstructClass(ConstructType.Singleton)]
    public class CollectorProxy : Remotable, ICollector, IRemoteCollector  // ICollector
    {
        private CollectorStatus? cachedStatus;
        private string sessionID;
        private string configurationID;
        private string originalTarget;
        private readonly TimeSpan traceInterval;
        private Seldevel.Model.IHost targetHost;
        private bool hostNameHandlerRegistered;
        private bool hostAlertHandlerRegistered;
        private Dictionary<int, IHostEvents> hostEvents = new Dictionary<int, IHostEvents>();
        private Dictionary<int, Seldevel.Model.IHost> hostCache = new Dictionary<int, Seldevel.Model.IHost>();
        private ConcurrentDictionary<CoreLib.EmulatorSet, object> statusHandlers = new ConcurrentDictionary<CoreLib.EmulatorSet, object>();
        private Dictionary<int, bool> hostAlerts = new Dictionary<int, bool>();

        public CollectorProxy() : base()
        {
        }

        /* ICollector */
        public static implicit operator CollectorProxy(DirectorySet collector)
        {
            CollectorProxy ret = new CollectorProxy
            {
                CollectorID = collector.CollectorID,
                TargetHostID = collector.OrderStub == null ? 0 : collector.OrderStub.HostID,
                SessionID = collector.SessionID,
                OriginalTarget = collector.OriginalTarget,
                FirstStartedAt = collector.FirstStartedAt,
                SentinelID = collector.SentinelID,
                HubSentinelID = collector.HubSentinelID
            };

            return ret;
        }

        public static implicit operator CoreLib.DirectorySet(CollectorProxy license)
        {
            return null;
        }

        public string CollectorID 
        {
            // CollectorID is only another name for the base ContractID, so setting either one
            // changes both.
            get { return ContractID; }
            set { ContractID = value; }
        }

        public string SentinelID {get; set;}
        public long HubSentinelID { get; set; }

        /// <summary>
        /// Close (not destroy) the collector
        /// </summary>
        /// <param name="newState"></param>
        public void CloseStore(CollectorStatus newState)
        {
            // The new state is cached locally before any remote call below. A failure in the
            // validity check therefore still leaves cachedStatus at newState.
            cachedStatus = newState;
            
            // Check to see if it's a valid session now that it's closing.
            if (newState == CollectorStatus.Running)
            {
                // The start time is captured before anything below can replace FirstStartedAt.
                var orig = FirstStartedAt;

                // this is the only chance to check validity, there will be no more clientside
                DateTime now = default(DateTime);
                // now is passed by reference and filled in by the call. It starts as
                // default(DateTime).
                StoreTable.HideDevice(ref now);
                if (PluginConverter.HideDevice(orig, now))
                {
                    // When the check passes, FirstStartedAt is reset to the start of the data
                    // range the server reports. This costs one extra remote call.
                    FirstStartedAt = GetDataTemporals().Start;
                }
            }
        }

        /// <summary>
        /// Get the current status of this collector
        /// </summary>
        /// <returns></returns>
        public async Task<CollectorStatus> GetStatusAsync()
        {
            /* the remote side pings the collector to get status */
            return await base.DoRemoteFunctionAsync<CollectorStatus>(nameof(GetStatus));
        }

        /// <summary>
        /// (Depricated) Kill the collector proxy on this machine.
        /// Doesn't affect the actual collector on the server
        /// </summary>
        public override void Dispose()
        {
            // This marks only the local proxy as Closed. The collector on the server is left
            // running.
            cachedStatus = CollectorStatus.Closed;
            base.Dispose();
        }

        /// <summary>
        /// The time the collector first started Running
        /// </summary>
        public DateTime FirstStartedAt { get; set; }

        /// <summary>
        /// Index of the host being traced (this id is shared on my side and server side)
        /// </summary>
        public int TargetHostID { get; set; }

        /// <summary>
        /// The unique session id GUID
        /// </summary>
        public string SessionID 
        {
            get { return sessionID; }
            set { sessionID = value; }
        }

        /// <summary>
        /// The configuration this collector uses (smoothing, retry, etc.)
        /// </summary>
        public string ConfigurationID 
        {
            get { return configurationID; }
            set { configurationID = value; }
        }

        /// <summary>
        /// The starting name of the site
        /// </summary>
        public string OriginalTarget 
        {
            get { return originalTarget; }
            set { originalTarget = value; }
        }

        /// <summary>
        /// How often to probe
        /// </summary>
        public TimeSpan TraceInterval 
        {
            get 
            {
                return traceInterval;
            }
        }

        /// <summary>
        /// Forgets the cached target host when the server reports a new one.
        /// </summary>
        public void NavigateRegistry() => targetHost = null;

        /// <summary>
        /// The main host being traced, rerouted here for convenience
        /// </summary>
        public Seldevel.Model.IHost TargetHost 
        {
            get 
            {
                if (targetHost == null)
                {
                    // The target host is fetched and then passed through GetHost so that the
                    // stored instance is the cached one, which receives name updates.
                    // GetTargetHost must return non-null here, or reading HostID throws.
                    targetHost = GetTargetHost();
                    targetHost = GetHost(targetHost.HostID);
                }
                return targetHost;
            }
        }

        /// <summary>
        /// event raised when the target host changes
        /// </summary>
        public event CoreLib.XmlFileList TargetHostChanged
        {
            add
            {
                // Every event accessor forwards to SubscribeEvent or UnsubscribeEvent with a
                // member key. Add and remove must use the same key, or the handler is never
                // detached.
                SubscribeEvent(value, StreamEventArgs.HideDevice(53180));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(53180));
            }
        }

        /// <summary>
        /// event raised when the health state for a host changes
        /// </summary>
        public event CoreLib.Directory HostHasAlertChanged
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(60648));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60648));
            }
        }

        /// <summary>
        /// event raised when the persistence mode changes
        /// </summary>
        public event CoreLib.TreeNodeTable PersistenceModeChanged
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(60687));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60687));
            }
        }

        /// <summary>
        /// event raised when the dynamic DNS mode changes
        /// </summary>
        public event CoreLib.StubInfo DynamicDnsModeChanged
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(60732));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60732));
            }
        }

        /// <summary>
        /// event raised when the host name changes
        /// </summary>
        public event CoreLib.AssemblyType HostNameChanged
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(60775));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60775));
            }
        }

        /// <summary>
        /// event raised when there are new hops found in a traceroute
        /// </summary>
        public event CoreLib.PcitureFactory TraceHopEvent
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(53401));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(53401));
            }
        }

        public event CoreLib.EmulatorSet StatusChanged
        {
            add
            {
                // statusHandlers is keyed by delegate. Adding the same delegate twice leaves one
                // entry, but the remote subscription is still made both times.
                bool succeeded = statusHandlers.TryAdd(value, this);
                SubscribeEvent(value, StreamEventArgs.HideDevice(60806));
            }
            remove
            {
                object outObj;
                // Removing a handler that was never added is harmless for the dictionary. The
                // unsubscribe is still forwarded.
                statusHandlers.TryRemove(value, out outObj);
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60806));
            }
        }

        /// <summary>
        /// event raised when the comments on this collector changed
        /// </summary>
        public event CoreLib.AddinOptions CommentsChanged
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(60833));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60833));
            }
        }

        /// <summary>
        /// event raised when the configuration to use changes
        /// </summary>
        public event CoreLib.BitmapDesigner ConfigurationChanged
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(60864));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60864));
            }
        }


        /// <summary>
        /// event raised when the trace interval changes
        /// </summary>
        public event CoreLib.IconAttribute TraceIntervalChanged
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(60905));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60905));
            }
        }

        /// <summary>
        /// event raised when the server has something to say to the user about the status of this collector
        /// </summary>
        public event Action<string> UINotice
        {
            add
            {
                SubscribeEvent(value, StreamEventArgs.HideDevice(60946));
            }
            remove
            {
                UnsubscribeEvent(value, StreamEventArgs.HideDevice(60946));
            }
        }

        private void OnHostNameChanged(IHostNameResolutionArgs args)
        { 
            // Only hosts already in hostCache are updated. Name changes for hosts that were never
            // fetched are ignored.
            if (hostCache.TryGetValue(args.HostID, out Seldevel.Model.IHost host))
            {
                host.AliasName = args.AliasName;
                host.HostName = args.HostName;
            }
        }

        /// <summary>
        /// Open control menu for share
        /// </summary>
        /// <param name="controlSize"></param>
        public void OpenMenu(TimeSpan controlSize)
        {
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(60963)), controlSize);
        }

        /// <summary>
        /// Get the persistence mode for this collector
        /// </summary>
        /// <returns></returns>
        public async Task<SessionPersistenceMode> GetPersistenceModeAsync()
        {
            // The getter and SetPersistenceMode use the same member key, and they differ only in
            // whether an argument is passed.
            return await base.DoRemoteFunctionAsync<SessionPersistenceMode>(base.GetMemberName(StreamEventArgs.HideDevice(61039)));
        }

        /// <summary>
        /// Set the persistence mode for this collector
        /// </summary>
        /// <param name="newMode"></param>
        public Task SetPersistenceMode(SessionPersistenceMode newMode)
        {
            return base.DoRemoteFunctionAsync(base.GetMemberName(StreamEventArgs.HideDevice(61039)), newMode);
        }

        /// <summary>
        /// Set the Dynamic DNS Mode
        /// </summary>
        /// <param name="newMode"></param>
        public void SetDynamicDnsMode(DynamicDnsMode newMode)
        {
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(61076)), newMode);
        }

        /// <summary>
        /// Stop the collector (or keep stopped).
        /// This method does not block until the collector has finished stopping,
        /// instead expect an event later on to notify you of it. If the collector remains
        /// running, expect an exception.
        /// </summary>
        public CollectorStatus Pause() 
        {
            // The status is set to Paused locally before the remote call. The returned value is
            // what the server reports, and it may differ from the cached value.
            cachedStatus = CollectorStatus.Paused;

            // the newState comes from back to here, and then gets relayed over to all other observers,
            //   when this object causes the state to change directly (Pause for example)
            return base.DoRemoteFunction<CollectorStatus>(base.GetMemberName(StreamEventArgs.HideDevice(61133)));
        }

        public Task<CollectorStatus> PauseAsync()
        {
            // As in Pause, the local status changes at once, before the returned task completes.
            cachedStatus = CollectorStatus.Paused;

            // the newState comes from back to here, and then gets relayed over to all other observers,
            //   when this object causes the state to change directly (Pause for example)
            return base.DoRemoteFunctionAsync<CollectorStatus>(base.GetMemberName(StreamEventArgs.HideDevice(61144)));
        }

        /// <summary>
        /// Adjust priority (or not)
        /// </summary>
        /// <param name="disable"></param>
        /// <returns></returns>
        public CollectorStatus AdminAppropriation(bool disable)
        {
            return base.DoRemoteFunction<CollectorStatus>(base.GetMemberName(StreamEventArgs.HideDevice(61165)), disable);
        }


        /// <summary>
        /// Get the host that the collector is observing.
        /// </summary>
        /// <returns></returns>
        public IHost GetTargetHost()
        {
            return base.DoRemoteFunction<IHost>(base.GetMemberName(StreamEventArgs.HideDevice(61202)));
        }


        /// <summary>
        /// Check whether the exception means the connection was lost.
        /// </summary>
        private bool HandleDisconnect(Exception e)
        {
            // A transport failure and a missing service both count as a disconnect. Any other
            // exception returns false and leaves cachedStatus unchanged.
            bool isDisconnect = DeviceStream.HideDevice(e) || DeviceService.HideDevice<ServiceNotFoundException>(e);
            if (isDisconnect) 
            {
                // disconnecting implies closing
                cachedStatus = CollectorStatus.Closed;
            }
            return isDisconnect;
        }


        // this would be more polymorphic if the Stats in available in the model...
        /// <summary>
        /// Get statistics for the hops to the targethost.
        /// </summary>
        /// <param name="startDatime"></param>
        /// <param name="endDatime"></param>
        /// <param name="StatDefIDs"></param>
        /// <returns></returns>
        public IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, int[] StatDefIDs)
        {
            return base.DoRemoteFunction<Model.IRouteHostStats>(base.GetMemberName(StreamEventArgs.HideDevice(61274)), startDatime, endDatime, StatDefIDs);
        }

        /// <summary>
        /// Get the date range of data the collector has
        /// </summary>
        /// <returns></returns>
        public IDateTimeRange GetDataTemporals()
        {
            return base.DoRemoteFunction<IDateTimeRange>(base.GetMemberName(StreamEventArgs.HideDevice(61340)));
        }

        public void EnsureSampleRangeLoaded(DateTime startTime, DateTime endTime, int extraSamplesBefore, int maxSamplesToLoad) 
        {
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(61373)), startTime, endTime, extraSamplesBefore, maxSamplesToLoad);
        }




        /// <summary>
        /// Get the average latency over the specified time range
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public float GetTargetHostAverageLatency(DateTime startTime, DateTime endTime)
        {
            return base.DoRemoteFunction<float>(base.GetMemberName(StreamEventArgs.HideDevice(61420)), startTime, endTime);
        }


        /// <summary>
        /// Get the configuration name.
        /// </summary>
        /// <returns></returns>
        public string GetConfigurationName()
        {
            return base.DoRemoteFunction<string>(base.GetMemberName(StreamEventArgs.HideDevice(61475)));
        }

        /// <summary>
        /// Get the configuration name
        /// </summary>
        /// <returns></returns>
        public Task<string> GetConfigurationNameAsync()
        {
            return base.DoRemoteFunctionAsync<string>(base.GetMemberName(StreamEventArgs.HideDevice(61516)));
        }

        /// <summary>
        /// Set the configuration
        /// </summary>
        /// <returns></returns>
        public void SetConfiguration(string configID)
        {
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(61651)), configID);
        }

        /// <summary>
        /// Get trace interval.
        /// </summary>
        /// <returns></returns>
        public Task<TimeSpan> GetTraceIntervalAsync()
        {
            return base.DoRemoteFunctionAsync<TimeSpan>(base.GetMemberName(StreamEventArgs.HideDevice(61684)));
        }

        /// <summary>
        /// Set trace interval.
        /// </summary>
        /// <returns></returns>
        public void SetTraceInterval(TimeSpan interval)
        {
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(61760)), interval);
        }

        /// <summary>
        /// Get the name of the sentinel
        /// </summary>
        /// <returns></returns>
        public string GetSentinelName()
        {
            return base.DoRemoteFunction<string>(base.GetMemberName(StreamEventArgs.HideDevice(61793)));
        }

        /// <summary>
        /// Get the name ofthe sentinel
        /// </summary>
        /// <returns></returns>
        public Task<string> GetSentinelNameAsync()
        {
            return base.DoRemoteFunctionAsync<string>(base.GetMemberName(StreamEventArgs.HideDevice(61824)));
        }


        /// <summary>
        /// Use the collector to map a host IP address to a HostID
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public int FindHostByIP(IPAddress ip)
        {
            return base.DoRemoteFunction<int>(base.GetMemberName(StreamEventArgs.HideDevice(61865)), ip);
        }

        /// <summary>
        /// Find the host object on the server from its ID.
        /// Keep the retrieved object in our dictionary, so we map clientside <-> server objects.
        /// </summary>
        /// <param name="hostID"></param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Collections.Generic.Dictionary`2<System.Int32,System.Object>.TryGetValue(System.Int32,System.Object&)")]
        public Seldevel.Model.IHost GetHost(int hostID)
        {
            // The name-change handler is attached on the first GetHost call, and the flag keeps it
            // from being added again. From then on, cached host objects get AliasName and HostName
            // updates pushed into them.
            if (!hostNameHandlerRegistered)
            {
                hostNameHandlerRegistered = true;
                HostNameChanged += OnHostNameChanged; 
            }

            Seldevel.Model.IHost host = null;

            // The cache is locked only for the lookup and again for the insert, never across the
            // remote call, so other threads are not held up by network latency.
            lock(hostCache) 
            {
                if (hostCache.TryGetValue(hostID, out host))
                {
                    return host;
                }
            }

            // host can be null if the host isn't yet in the store
            if (targetHost != null && targetHost.HostID == hostID) 
            {
                host = targetHost;
            }
            else 
            {
                // Only this path reaches the server. Cache hits and the target host never cause a
                // remote call.
                host = base.DoRemoteFunction<Seldevel.Model.IHost>(base.GetMemberName(StreamEventArgs.HideDevice(61890)), hostID);
            }
            
            // A null result is not cached, so a host that is not yet in the store is asked for
            // again on the next call.
            if (host != null) 
            {
                lock(hostCache)
                {
                    // recheck within the lock
                    if (hostCache.TryGetValue(hostID, out Seldevel.Model.IHost remoteHost))
                    {
                        host = remoteHost;
                    }
                    else
                    {
                        hostCache.Add(hostID, host);
                    }
                }
            }

            return host;
        }


        public int ExtractEditor()
        {
            return base.DoRemoteFunction<int>(base.GetMemberName(StreamEventArgs.HideDevice(61905)));
        }


        /// <summary>
        /// Get tall of the comments that exist on the server
        /// </summary>
        /// <returns></returns>
        public IList<IComment> GetComments() 
        {
            return base.DoRemoteFunction<IList<Seldevel.Model.IComment>>(base.GetMemberName(StreamEventArgs.HideDevice(61930)));
        }

        /// <summary>
        /// Set the transport for the client to use (and you can replace it if its DC_ing too). 
        /// Override to install any callbacks (although there are no server to client callbacks
        /// on this class).
        /// </summary>
        /// <param name="transport"></param>
        public override void SetTransport(IClientTransport transport) 
        {
            base.SetTransport(transport);
        }

        /// <summary>
        /// Get the nearest comment on or after this date
        /// </summary>
        /// <returns></returns>
        public Seldevel.Model.IComment GetComment(DateTime date, double maxDiffMinutes)
        {
            return base.DoRemoteFunction<Seldevel.Model.IComment>(base.GetMemberName(StreamEventArgs.HideDevice(61953)), date, maxDiffMinutes);
        }

        /// <summary>
        /// Add a comment at this position
        /// </summary>
        /// <returns></returns>
        public Seldevel.Model.IComment UpdateComment(Seldevel.Model.IComment comment, Seldevel.Model.CommentAction action)
        {
            return base.DoRemoteFunction<Seldevel.Model.IComment>(base.GetMemberName(StreamEventArgs.HideDevice(61974)), comment, action);
        }

        /// <summary>
        /// Has the start and end data been persisted?
        /// </summary>
        /// <returns></returns>
        public bool HasBeenPersisted()
        {
            return base.DoRemoteFunction<bool>(base.GetMemberName(StreamEventArgs.HideDevice(62001)));
        }

        public IHost[] GetHosts(int[] hostIDs)
        {
            var infos = new List<Seldevel.Model.IHost>();
            // Order and length follow hostIDs, and hosts that are not found appear as null
            // entries. An empty array gives an empty result.
            foreach (int hostID in hostIDs)
            {
                infos.Add(this.GetHost(hostID));
            }

            return infos.ToArray();
        }

        /// <summary>
        /// Get host events, keeping the retrieved object for later calls.
        /// </summary>
        /// <param name="hostID"></param>
        /// <returns></returns>
        public IHostEvents GetHostEvents(int hostID)
        {
            IHostEvents events = null;
            // Host events are cached per host ID the same way hosts are. A null result is not
            // stored, so it is asked for again next time.
            if (!hostEvents.TryGetValue(hostID, out events))
            {
                events = base.DoRemoteFunction<IHostEvents>(base.GetMemberName(StreamEventArgs.HideDevice(62034)), hostID);
                if (events != null)
                {
                    hostEvents.Add(hostID, events);
                }
            }

            return events;
        }


        /// <summary>
        /// Re-resolve a hostname again.  Do nothing if its an IP address, that never changes.
        /// </summary>
        /// <param name="hostID"></param>
        public void ReResolveDnsName(int hostID)
        {
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(62061)), hostID);
        }

        /// <summary>
        /// Rename host
        /// </summary>
        /// <param name="hostID"></param>
        public void RenameHost(int hostID, string name)
        {
            // The cached host's alias is changed locally before the server is told, so readers of
            // the cached object see the new name right away.
            if (hostCache.TryGetValue(hostID, out Seldevel.Model.IHost host))
            {
                host.AliasName = name;
            }
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(62094)), hostID, name);
        }

        /// <summary>
        /// Export the CSV Version of traceroute data
        /// </summary>
        /// <param name="wideFormat"></param>
        /// <param name="dateFormat"></param>
        /// <param name="focusDateStart"></param>
        /// <param name="focusDateEnd"></param>
        /// <returns></returns>
        public string GetCsvString(bool wideFormat, string dateFormat, long focusDateStart, long focusDateEnd)
        {
            // focusDateStart and focusDateEnd are passed to the server unchanged as longs.
            string data = base.DoRemoteFunction<string>(base.GetMemberName(StreamEventArgs.HideDevice(62115)), wideFormat, dateFormat, focusDateStart, focusDateEnd);
            return data;
        }

        /// <summary>
        /// Set host has alert
        /// </summary>
        /// <param name="hostID"></param>
        /// <param name="hasAlert"></param>
        public void SetHostHasAlert(int hostID, bool hasAlert)
        {
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(62140)), hostID, hasAlert);
        }

        /// <summary>
        /// Raised when a host alert has changed.
        /// </summary>
        /// <param name="args"></param>
        private void OnHostHasAlertChanged(IHostHasAlertChangedArgs args)
        {
            // Only the latest alert flag per host is kept. A later change for the same host
            // overwrites the earlier one.
            this.hostAlerts[args.HostID] = args.HasAlert;
        }

        public void PersistEntities(string progressLoaderID)
        {
            base.DoRemoteFunction(base.GetMemberName(StreamEventArgs.HideDevice(62196)), progressLoaderID);
        }

        // Members of ICollector called on the server by their own names.
        public CollectorStatus Close(bool allCollectorsClosing) => base.DoRemoteFunction<CollectorStatus>(nameof(Close), allCollectorsClosing);

        public CollectorStatus Start() => base.DoRemoteFunction<CollectorStatus>(nameof(Start));

        public CollectorStatus GetStatus() => base.DoRemoteFunction<CollectorStatus>(nameof(GetStatus));

        public string GetConfigurationID() => base.DoRemoteFunction<string>(nameof(GetConfigurationID));

        public Task<string> GetConfigurationIDAsync() => base.DoRemoteFunctionAsync<string>(nameof(GetConfigurationID));

        public SessionPersistenceMode GetPersistenceMode() => base.DoRemoteFunction<SessionPersistenceMode>(nameof(GetPersistenceMode));

        public TimeSpan GetTraceInterval() => base.DoRemoteFunction<TimeSpan>(nameof(GetTraceInterval));

        public bool HostHasAlert(int hostID) => base.DoRemoteFunction<bool>(nameof(HostHasAlert), hostID);

        public IRouteHostStats GetTraceStatsByHostIDs(int[] hostIDs, DateTime startDatime, DateTime endDatime, int[] StatDefIDs) => base.DoRemoteFunction<IRouteHostStats>(nameof(GetTraceStatsByHostIDs), hostIDs, startDatime, endDatime, StatDefIDs);

        public IDataPointBuckets GetDataPointBuckets(int hostID, DateTime startTime, DateTime endTime, long ticksPerPoint, bool includeJitter) => base.DoRemoteFunction<IDataPointBuckets>(nameof(GetDataPointBuckets), hostID, startTime, endTime, ticksPerPoint, includeJitter);

        public bool RequiresEntireDataAggregation()
        {
            return base.DoRemoteFunction<bool>(base.GetMemberName(StreamEventArgs.HideDevice(62227)));
        }
    }
}
