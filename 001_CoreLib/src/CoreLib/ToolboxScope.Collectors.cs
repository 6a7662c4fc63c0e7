/*
 * Manages the trace collectors held by ToolboxScope. It builds them, files each one in one of two
 * concurrent dictionaries, wires their events back into this service, and mirrors their state into
 * squad storage. CreateCollector is the common construction path. FreeEmulator adds target and
 * database setup for new traces, GetOrLoadCollector rebuilds collectors from stored sessions, and
 * CreateNewTraceOnSentinel builds a Magneto collector and waits for a remote sentinel to answer.
 * Status events return through UncheckDevice, which persists them with ConnectStream or removes
 * closed collectors. Loading, listing and deleting stored sessions throw unless persistence is
 * initialized.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Remoting;
using System.Net;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;
using Seldevel.Licensing;
using System.IO;
using Seldevel.Controller.Entities;
using MagHubClient;

namespace CoreLib
{
    public partial class ToolboxScope : RemotableService, Seldevel.Controller.IPingServer, IDisposable
    {
        /// <summary>
        /// Packs the session ID and update type into SessionPersistenceUpdateArgs and invokes awz.
        /// When awz is null, nothing happens.
        /// </summary>
        private void RaiseSessionPersistenceUpdate(string sessionID, SessionPersistenceUpdateType updateType)
        {
            awz?.Invoke(new SessionPersistenceUpdateArgs() { UpdateType = updateType, SessionID = sessionID });
        }

        public string GetCustomDataFolder()
        {
            // Server settings are read again on every call, so the folder returned reflects the
            // latest saved settings.
            ServerSettings serverSettings = SettingStorage.GetServerSettings();
            return serverSettings.DatabaseFolder;
        }

        /// <exception cref="ArgumentException"></exception>
        public IBaseConfiguration GetConfiguration(string configID)
        {
            // When MemoryAttribute.HideDevice returns true for configID against an empty string,
            // the lookup uses ReferenceService.keywordsInitialized instead.
            if (MemoryAttribute.HideDevice(configID, string.Empty))
            {
                configID = ReferenceService.keywordsInitialized; // the data source sets an empty guid when there is no dsid
            }
            // The result is whatever storage returns for the ID, and null when no configuration
            // exists.
            var config = SettingStorage.GetServerConfiguration(configID);
            if (config != null)
            {
                return config;
            }
            return null;
        }

        public string GetDefaultConfigID()
        {
            return DefaultConfigurationID;
        }

        /// <summary>
        /// ReapplyConfigurations reassigns DefaultTraceInterval, so this returns the interval from
        /// the most recent settings load.
        /// </summary>
        public TimeSpan GetDefaultTraceInterval()
        {
            return DefaultTraceInterval;
        }

        /// <exception cref="ArgumentException"></exception>
        private DirectorySet CreateCollector(CollectorMode collectorMode, string sessionID = null, long hubSessionID = 0, string magnetoEndpointHostnameOrAddress = null, string sentinelID = null, long hubSentinelID = 0)
        {
            // Magneto collectors need both a sentinel ID and an endpoint, sentinel collectors a
            // sentinel ID; a missing value throws before the collector is built or registered.
            if (collectorMode == CollectorMode.Magneto && string.IsNullOrEmpty(sentinelID))
                throw new Exception(StreamEventArgs.HideDevice(67512));
            if (collectorMode == CollectorMode.Magneto && string.IsNullOrEmpty(magnetoEndpointHostnameOrAddress))
                throw new Exception(StreamEventArgs.HideDevice(67637));
            if (collectorMode == CollectorMode.Sentinel && string.IsNullOrEmpty(sentinelID))
                throw new Exception(StreamEventArgs.HideDevice(67760));
            // The collector shares this service's packetScheduler and transport. sessionID may be
            // null and hubSessionID zero, which is how CreateNewTraceOnSentinel and local traces
            // call it.
            DirectorySet traceProcess = new DirectorySet(this, packetScheduler, base.Transport, collectorMode, sessionID, hubSessionID);

            //Configuration
            traceProcess.TraceInterval = DefaultTraceInterval;
            // Every collector starts on the default interval and configuration. Callers such as
            // FreeEmulator and CreateNewTraceOnSentinel override these afterward when they have
            // their own values.
            traceProcess.SetConfiguration(DefaultConfigurationID);

            // All event handlers are attached before the collector is added to a dictionary, so
            // status and configuration events reach this service from the moment the collector is
            // visible to lookups.
            traceProcess.SearchStore += new Action<ICollectorStatusEventArgs, DirectorySet>(UncheckDevice);
            traceProcess.TraceHopEvent += new PcitureFactory(HideDevice);
            traceProcess.ReduceFunction += new MenuScope(JoinBookmark);
            traceProcess.DeployConfig += new FormOptions(EnableEditor);
            traceProcess.UpdateAction += new PaneEventArgs(RebuildDockingPane);
            traceProcess.ConnectOutline += new Action<Exception>(CheckDirectory);
            traceProcess.ConfigurationChanged += new BitmapDesigner(OnConfigurationChanged);
            traceProcess.TraceIntervalChanged += new IconAttribute(OnTraceIntervalChanged);
            // UncheckDevice reverses this subscription when the collector closes. It removes a new
            // IconQueue over the same method, which matches because delegates compare equal by
            // target and method.
            SessionPersistenceUpdated += new IconQueue(traceProcess.ViewConfig);
            // Sentinel collectors live in sentinelCollectors and every other mode in Collectors;
            // lookups, counts and closing code must check the right dictionary, and most public
            // counts here see only Collectors.
            if (collectorMode == CollectorMode.Sentinel)
            {
                // The key is the collector's own CollectorID, the same key PrintPartition and
                // UncheckDevice use for lookup and removal.
                sentinelCollectors.TryAdd(traceProcess.CollectorID, traceProcess);
            }
            else
            {
                Collectors.TryAdd(traceProcess.CollectorID, traceProcess);
            }
            if (collectorMode == CollectorMode.Magneto)
            {
                traceProcess.Entities.Routes.SetQueueID(-1); //prevents a trace start, and delays database entry
            }
            else
            {
                // Every mode other than Magneto starts with queue ID 0.
                traceProcess.Entities.Routes.SetQueueID(0);
            }
            // awy runs after registration and queue setup but before the Magneto or sentinel IDs
            // below are assigned, so handlers see the collector without them.
            awy?.Invoke(traceProcess);

            if (collectorMode == CollectorMode.Magneto)
            {
                // The sentinel and Magneto IDs are assigned before the collector is passed to
                // magHub.SetupCollectorAsMagneto.
                traceProcess.SentinelID = sentinelID;
                traceProcess.HubSentinelID = hubSentinelID;
                traceProcess.MagnetoID = magnetoEndpointHostnameOrAddress;
                magHub.SetupCollectorAsMagneto(traceProcess);
            }
            else if (collectorMode == CollectorMode.Sentinel)
            {
                traceProcess.SentinelID = sentinelID;
                traceProcess.HubSentinelID = hubSentinelID;
                // Sentinel collectors get only the sentinel IDs before
                // magHub.SetupCollectorAsSentinel. MagnetoID stays unset.
                magHub.SetupCollectorAsSentinel(traceProcess);
            }
            return traceProcess;
        }

        /// <summary>
        /// Looks up the collector in both dictionaries through PrintPartition and rewrites its
        /// squad row. Events for unknown IDs are ignored.
        /// </summary>
        private void OnConfigurationChanged(IConfigurationChangedArgs e)
        {
            DirectorySet traceProcess = PrintPartition(e.CollectorID);
            if (traceProcess != null)
            {
                ConnectStream(traceProcess);
            }
        }

        /// <summary>
        /// Same path as a configuration change: the new interval reaches storage through
        /// ConnectStream, where it is converted to whole milliseconds.
        /// </summary>
        private void OnTraceIntervalChanged(ITraceIntervalChangedArgs e)
        {
            DirectorySet traceProcess = PrintPartition(e.CollectorID);
            if (traceProcess != null)
            {
                ConnectStream(traceProcess);
            }
        }

        public bool HasAnyCollectors()
        {
            // Counts only Collectors, not sentinelCollectors. When Collectors is null, the lifted
            // comparison gives false.
            return Collectors?.Count > 0;
        }

        public void ThrowTextException()
        {
            try
            {
                // Throwing before catching gives the exception a populated stack trace when it is
                // handed to awv.
                throw new Exception(StreamEventArgs.HideDevice(67887));
            }
            catch (Exception ex)
            {
                awv(ex);
            }
        }

        public int CollectorCount()
        {
            // Returns 0 when Collectors is null, and never includes sentinel collectors.
            return Collectors?.Count ?? 0;
        }

        public int RunningCollectorCount()
        {
            // Counts the entries in Collectors whose CopyPage is true. Sentinel collectors are not
            // included.
            return Collectors?.Count(c => c.Value.CopyPage) ?? 0;
        }

        /// <summary>
        /// Writes the collector's current state into the squad storage row; sentinel collectors use
        /// sentinelSquad's database ID, others use runningSquad's.
        /// </summary>
        public void ConnectStream(DirectorySet traceCollector)
        {
            // Collectors are skipped silently while their squad (sentinelSquad for sentinel
            // collectors, runningSquad for others) is null, so nothing is persisted before the
            // database is set up.
            if ((traceCollector.CollectorMode == CollectorMode.Sentinel ? sentinelSquad : runningSquad) == null)
                return; //db not initialized

            // The squad is chosen by the same mode test as the null check above, so the DbID read
            // here is never from a null squad.
            int dbid = traceCollector.CollectorMode == CollectorMode.Sentinel ? sentinelSquad.DbID : runningSquad.DbID;
            // The interval is truncated to whole milliseconds. For example, 2.5 s stores 2500, and
            // 1.0004 s stores 1000.
            SquadSession s = new SquadSession
            {
                ConfigID = traceCollector.ConfigurationID ?? Guid.Empty.ToString(), //Existing natively from the database as null instead of empty string would cause issues with upgradability
                TraceInterval = (int)traceCollector.GetTraceInterval().TotalMilliseconds,
                SquadDbID = dbid,
                SessionID = traceCollector.SessionID,
                RunningState = traceCollector.Status == CollectorStatus.Running ? 1 : 0,
            };
            // RunningState is 1 for Running, 2 for AdminPaused, and 0 for every other status,
            // including Paused.
            if (traceCollector.Status == CollectorStatus.AdminPaused)
            {
                s.RunningState = 2;
            }

            // The assembled row is handed to SquadStorage.LoadPackage, keyed by squad DbID and
            // SessionID.
            persistence.SquadStorage.LoadPackage(s);
        }

        public ICollector GetCollectorByID(string collectorID)
        {
            // A null ID returns null without a lookup. ConcurrentDictionary.TryGetValue would
            // otherwise throw ArgumentNullException.
            if (collectorID != null)
            {
                DirectorySet tproc = PrintPartition(collectorID);
                return tproc;
            }
            return null;
        }

        public Task<ICollector> GetCollectorByIDAsync(string collectorID)
        {
            // The synchronous lookup is wrapped in an already completed task.
            return Task.FromResult<ICollector>(GetCollectorByID(collectorID));
        }

        public string GetCollectorIDBySessionID(string sessionID)
        {
            // Searches only Collectors through DeleteWindow, so sentinel sessions give null.
            return DeleteWindow(sessionID)?.CollectorID;
        }

        public DirectorySet ReplaceDockingPane(string sessionId)
        {
            // Returns the same result as DeleteWindow, so sentinel collectors are not found by
            // session ID.
            return DeleteWindow(sessionId);
        }

        /// <exception cref="ArgumentException"></exception>
        public async Task<string> CreateNewTraceOnSentinel(string targetDescription, string configID, TimeSpan traceInterval, long sentinelID, bool waitForFirstTrace)
        {
            // Before anything else, awf is notified with a fresh SentinelCollectorStartState and
            // -1.
            awf?.UnregisterServer(new SentinelCollectorStartState(), -1);
            // If no cluster sentinel has this ID, sentinel is null and a null sentinel ID reaches
            // CreateCollector, which throws for Magneto mode.
            var sentinel = (await Magneto.GetClusterSentinels()).FirstOrDefault(s => s.ID == sentinelID);
            // This machine's MagnetoUniqueID is the endpoint. The collector is registered in
            // Collectors with queue ID -1 before any reply arrives.
            DirectorySet traceProcess = this.CreateCollector(CollectorMode.Magneto, magnetoEndpointHostnameOrAddress: Magneto.MagnetoUniqueID, sentinelID: sentinel?.UniqueID, hubSentinelID: sentinelID);
            // The sentinel creates the session and answers with the session ID it generates.
            var request = new MagHubShared.Messaging.Messages.MagnetoMessages.NewSessionRequestMessage { SentinelID = sentinelID, MagnetoUniqueID = Magneto.MagnetoUniqueID, RequestGuid = Guid.NewGuid().ToString(), Target = targetDescription, ConfigID = configID, TraceInterval = (uint)traceInterval.TotalMilliseconds };
            // The reply is not awaited. The continuation runs only on successful completion and
            // writes the returned session ID into UnregisterServer.HubSessionID. A timeout after
            // 10 s or a failed send leaves it unset.
            _ = Magneto.SendMessageWithExpectedResponse<MagHubShared.Messaging.Messages.SentinelMessages.NewSessionCreatedMessage>(new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)).Token, request, r => r.RequestGuid == request.RequestGuid)
                .ContinueWith(t => traceProcess.UnregisterServer.HubSessionID = t.Result.SessionID, TaskContinuationOptions.OnlyOnRanToCompletion);

            // The poll deadline is measured with local wall-clock time from this point.
            var time = DateTime.Now;
            // Polls every 100 ms for up to 10 seconds, about 100 checks, until the sentinel
            // reports the collector is ready.
            while ((DateTime.Now - time).TotalSeconds < 10)
            {
                // ProcessUnitDevice is the flag the loop waits on. Until it is true, each pass
                // sleeps 100 ms.
                if (traceProcess.ProcessUnitDevice)
                {
                    traceProcess.UnregisterServer.OriginalTarget = targetDescription;
                    // The sentinel's session is started: the collector takes the target and runs.
                    traceProcess.UncheckDevice(targetDescription, null, null);
                    // The collector is started before a requested configuration is applied. With a
                    // null configID, it keeps the default set in CreateCollector.
                    traceProcess.Start();
                    if (configID != null)
                    {
                        traceProcess.SetConfiguration(configID);
                    }

                    if (waitForFirstTrace)
                    {
                        // The handler removes itself on its first call, so SetResult runs once. A
                        // second SetResult would throw InvalidOperationException.
                        TaskCompletionSource<bool> firstTraceCompletionSource = new TaskCompletionSource<bool>();
                        EventHandler firstTraceAlreadyComplete = null;
                        firstTraceAlreadyComplete = (s, e) =>
                        {
                            traceProcess.FirstTraceComplete -= firstTraceAlreadyComplete;
                            firstTraceCompletionSource.SetResult(true);
                        };
                        traceProcess.FirstTraceComplete += firstTraceAlreadyComplete;
                        // This wait has no timeout and finishes only when FirstTraceComplete
                        // fires.
                        await firstTraceCompletionSource.Task;
                        // On the success path, the target is removed from magHub's starting list
                        // only when waitForFirstTrace is true.
                        magHub.RemoveSessionIDBeingStarted(targetDescription);
                    }
                    return traceProcess.CollectorID;
                }
                else
                {
                    await Task.Delay(100);
                }
            }
            //10 seconds have elapsed without any results (note: older sentinels will still send 1 or 2 traces prior to sending back the generated session ID), throw an error
            magHub.RemoveSessionIDBeingStarted(targetDescription);
            // After about 10 s without readiness, the target has been removed from magHub's
            // starting list and an exception is thrown. The caller gets no collector ID.
            throw new Exception(StreamEventArgs.HideDevice(67942));
        }

        public string CreateNewTrace(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart)
        {
            // Local mode with no hub session, Magneto endpoint, or sentinel. Only the CollectorID
            // of the built collector is returned.
            return FreeEmulator(targetDescription, targetIP, targetHostname, configID, traceInterval, newSessionID, 0, CollectorMode.Local, null, null, 0, autoStart).CollectorID;
        }

        public Task<string> CreateNewTraceAsync(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart)
        {
            // The synchronous creation is wrapped in an already completed task.
            return Task.FromResult<string>(CreateNewTrace(targetDescription, targetIP, targetHostname, configID, traceInterval, newSessionID, autoStart));
        }

        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private DirectorySet FreeEmulator(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, long hubSessionId, CollectorMode collectorMode, string magnetoEndpointHostnameOrAddress, string sentinelID, long hubSentinelID, bool autoStart)
        {
            //Clear out a previous session
            if ((!string.IsNullOrEmpty(newSessionID)) && IsPersistenceInitialized())
            {
                // DeleteSession also closes any open collector with this session ID. A reused ID
                // therefore starts from an empty stored session.
                DeleteSession(newSessionID);
            }

            // CreateCollector registers the collector, so it is visible in the dictionaries even
            // if a later step throws.
            DirectorySet traceProcess = this.CreateCollector(collectorMode, newSessionID, hubSessionId, magnetoEndpointHostnameOrAddress, sentinelID, hubSentinelID);
            if (configID != null)
            {
                traceProcess.SetConfiguration(configID);
            }

            // This sets the target on the collector's own queue object. When persistence is ready,
            // info is replaced and the target is set again on the new object.
            traceProcess.UnregisterServer.OriginalTarget = targetDescription;

            TimeSpan intervalToConsider = traceInterval;
            TimeSpan threshold = default;
            // The threshold is filled by FileAttribute.HideDevice. The requested interval replaces
            // the default only when DockingPaneSerializer.HideDevice accepts it against that
            // threshold.
            FileAttribute.HideDevice(ref threshold);
            if (DockingPaneSerializer.HideDevice(intervalToConsider, threshold))
            {
                traceProcess.TraceInterval = traceInterval;
            }

            // Without persistence, the collector's existing queue object is loaded back into it
            // unchanged apart from the target.
            ToolboxQueue info = traceProcess.UnregisterServer;
            if (IsPersistenceInitialized())
            {
                //Setup database persistence

                //This reserves an ID in the database for us
                info = persistence.ExtractMethod(traceProcess.SessionID, targetDescription, magnetoEndpointHostnameOrAddress, sentinelID, hubSentinelID, hubSessionId, collectorMode);
                // ExtractMethod returns a new object, so OriginalTarget must be set on it again.
                info.OriginalTarget = targetDescription;

                // Sentinel and Magneto sessions always persist locally. Local sessions use AdHoc
                // or Persist depending on the ad hoc setting.
                if (collectorMode == CollectorMode.Sentinel || collectorMode == CollectorMode.Magneto)
                {
                    info.ReduceGroup(SessionPersistenceMode.PersistLocally);
                }
                else
                {
                    SessionPersistenceMode persistenceMode = SettingStorage.GetServerSettings().AdHocSettings.StartNewSessionsAdHocMode ? SessionPersistenceMode.AdHoc : SessionPersistenceMode.Persist;
                    info.ReduceGroup(persistenceMode);
                }

                // The stored DynamicDnsSettings.UpdateMode value is cast directly to
                // DynamicDnsMode.
                DynamicDnsMode updateType = (DynamicDnsMode)SettingStorage.GetServerSettings().DynamicDnsSettings.UpdateMode;
                info.AddStub(updateType);

                // The collector shares persistence.AggregateSampleRequests rather than holding its
                // own object.
                traceProcess.AggregateRequests = persistence.AggregateSampleRequests;
            }

            // The queue info is loaded before UncheckDevice sets the target, so target setup sees
            // the persistence data.
            traceProcess.LoadPackage(info);
            traceProcess.UncheckDevice(targetDescription, targetIP, targetHostname); //We run this after setting up the persistence

            if (collectorMode == CollectorMode.Sentinel || collectorMode == CollectorMode.Magneto)
            {
                // Locking traceProcess.Entities serializes HideProcess with any other code that
                // locks the same object while it reads the entities and hosts.
                lock (traceProcess.Entities)
                {
                    bool firstHopCreated = info.HideProcess(traceProcess.Entities, traceProcess.Hosts);
                }
            }
            if (autoStart)
            {
                traceProcess.Start();
            }

            // Writes the squad row even when the collector is not started. The write is skipped
            // only while the matching squad is null.
            ConnectStream(traceProcess);
            if (collectorMode != CollectorMode.Sentinel)
            {
                // awf is told about every new collector except sentinel ones, using its OrderStub
                // value.
                awf?.UnregisterServer(traceProcess, traceProcess.OrderStub, 0);
            }

            return traceProcess;
        }

        public string LoadSession(string sessionID)
        {
            // LoadSession always passes startNewTrace as true, so a newly loaded collector's squad
            // row is written.
            DirectorySet instance = GetOrLoadCollector(sessionID); ;
            if (instance != null)
            {
                return instance.CollectorID;
            }
            return null;
        }

        private DirectorySet GetOrLoadCollector(string sessionID, bool startNewTrace = true)
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(StreamEventArgs.HideDevice(67944));
            }

            // Checks both dictionaries first, so an already open session returns its existing
            // collector instead of a duplicate.
            foreach (var instance in Collectors.Concat(sentinelCollectors))
            {
                if (MemoryAttribute.HideDevice(instance.Value.SessionID, sessionID))
                {
                    return instance.Value; //already loaded
                }
            }

            // Returns null at the end when persistence has no session for this ID.
            ToolboxQueue info = persistence.ReduceFunction(sessionID, false);
            if (info != null)
            {
                if (info.CollectorMode == CollectorMode.Sentinel)
                {
                    var sentinelClient = magHub?.SentinelClient;
                    // Without a sentinel client, ReferenceService.keywordsInitialized is compared
                    // instead of a client ID.
                    string connectedSentinelID = sentinelClient != null ? sentinelClient.SentinelUniqueID : ReferenceService.keywordsInitialized;
                    // When ProcessConverter.HideDevice returns true for the stored and connected
                    // sentinel IDs, the session is not loaded.
                    if (ProcessConverter.HideDevice(info.SentinelID, connectedSentinelID))
                        return null; //wrong connected sentinel.
                }

                if (info.CollectorMode == CollectorMode.Magneto)
                {
                    var magnetoClient = magHub?.MagnetoClient;
                    string connectedMagnetoID = magnetoClient != null ? magnetoClient.MagnetoUniqueID : ReferenceService.keywordsInitialized;
                    // The Magneto check follows the same pattern, using the MagnetoClient's ID or
                    // ReferenceService.keywordsInitialized.
                    if (ProcessConverter.HideDevice(info.MagnetoID, connectedMagnetoID))
                        return null; //wrong connected magneto.
                }

                // Rebuilt from the stored IDs and mode, so Magneto sessions again get queue ID -1
                // and the hub setup in CreateCollector.
                DirectorySet traceProcess = CreateCollector(info.CollectorMode, info.SessionID, info.HubSessionID, info.MagnetoID, info.SentinelID, info.HubSentinelID);
                traceProcess.AggregateRequests = persistence.AggregateSampleRequests;

                // Applies the stored queue info after construction, replacing what CreateCollector
                // set up.
                traceProcess.DisconnectBuilder(info);

                // With startNewTrace false, the squad row is not written here, though a later
                // status event can still write it.
                if (startNewTrace)
                {
                    this.ConnectStream(traceProcess);
                }

                // Stored forward DNS data is looked up by the session's DbID. Only when none
                // exists and awp is true does RebuildIcon run.
                MenuItemQueue fwdDNSFromDB = persistence.AggregateSampleRequests.EnableEditor(traceProcess.UnregisterServer.DbID);
                if (fwdDNSFromDB != null)
                {
                    traceProcess.CheckAspect(fwdDNSFromDB);
                }
                else if (awp) //attempt to reverse resolve, but only when running as a standalone tool box app
                    RebuildIcon(traceProcess);
                if (info.CollectorMode != CollectorMode.Sentinel)
                {
                    // As in FreeEmulator, sentinel collectors are not reported to awf.
                    awf?.UnregisterServer(traceProcess, traceProcess.OrderStub, 0);
                }

                return traceProcess;
            }
            return null;
        }

        /// <summary>
        /// Handles every status event from a collector. Closed collectors are unsubscribed and
        /// removed. Any other status rewrites the squad row through ConnectStream.
        /// </summary>
        public void UncheckDevice(ICollectorStatusEventArgs status, DirectorySet traceCollector)
        {
            if (status.NewStatus == CollectorStatus.Closed)
            {
                SessionPersistenceUpdated -= new IconQueue(traceCollector.ViewConfig);
                DirectorySet collector;
                if (traceCollector.CollectorMode != CollectorMode.Sentinel)
                {
                    // The squad row is cleared through OrderXmlFile only when removal succeeded
                    // and the matching squad exists.
                    if (Collectors.TryRemove(status.CollectorID, out collector) && runningSquad != null)
                    {
                        persistence.SquadStorage.OrderXmlFile(traceCollector.SessionID, runningSquad.DbID);
                    }
                }
                else
                {
                    if (sentinelCollectors.TryRemove(status.CollectorID, out collector) && sentinelSquad != null)
                        persistence.SquadStorage.OrderXmlFile(traceCollector.SessionID, sentinelSquad.DbID);
                }
            }
            else
            {
                this.ConnectStream(traceCollector);
            }

            if (traceCollector.CollectorMode != CollectorMode.Sentinel)
            {
                // awt sees status changes for every collector except sentinel ones, including
                // Closed.
                awt?.Invoke(status);
            }
        }

        /// <exception cref="ArgumentException"></exception>
        public async Task<byte[]> SavePP2(string collectorID, DateTime startTime, DateTime endTime, int maxSampleCount, ILicense license)
        {
            // An unknown ID yields null here, and the next line then throws
            // NullReferenceException.
            DirectorySet collector = PrintPartition(collectorID);

            // Only the LimitedTrial license type sets the trial flag passed to the export.
            bool isLimitedTrial = license.LicenseType == LicenseType.LimitedTrial;

            // Every mode exports the collector's samples in memory.
            if (collector.GetCollectorMode() == CollectorMode.Sentinel)
            {
                return await collector.GenerateProLiteData(startTime, endTime, maxSampleCount, isLimitedTrial);
            }
            else
                return await collector.GenerateProLiteData(startTime, endTime, maxSampleCount, isLimitedTrial);
        }

        /// <exception cref="ArgumentException"></exception>
        public void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", AspectEditor focusRange = null)
        {
            // Writes the CSV of the collector found in either dictionary directly into the
            // caller's stream.
            PrintPartition(collectorID).DisconnectIcon(csvDataStream, wideFormat, dateFormat, focusRange);
        }

        /// <summary>
        /// The progress entry is removed from importProgress either when its operations complete
        /// or when it is cancelled, so finished loaders do not pile up.
        /// </summary>
        public IProgressInfo CreateProgressInfo()
        {
            ProgressInfo progress = new ProgressInfo(base.Transport);

            // Entries are keyed by LoaderID, the ID that DisconnectBuilder and LoadPP2 use to find
            // the progress object.
            importProgress.Add(progress.LoaderID, progress);

            progress.CurrentOperationsCompleted += () => { importProgress.Remove(progress.LoaderID); };

            // CancellationToken.Register runs the callback at once if the token is already
            // cancelled, so the entry is removed immediately in that case.
            var token = progress.CancelTokenSource.Token.Register(() => { importProgress.Remove(progress.LoaderID); });

            return progress;
        }

        public ProgressInfo DisconnectBuilder(string loaderID)
        {
            ProgressInfo progress;
            // Returns null when no progress is registered under loaderID.
            importProgress.TryGetValue(loaderID, out progress);
            return progress;
        }

        public Task<string> LoadPP2(byte[] fileBytes, string loaderID, int numOfSamples, bool importToDB, string newSessionID, string targetDescription)
        {
            // Passes the arguments on in ImportSampleAsync's order, with the session ID first.
            return ImportSampleAsync(newSessionID, fileBytes, importToDB, loaderID, numOfSamples, targetDescription);
        }

        private bool ReduceStub(uint id, bool onlyEmulators)
        {
            // Returns true for any id and flag.
            return true;
        }

        /// <exception cref="ArgumentException"></exception>
        public DirectorySet DeleteWindow(string sessionID)
        {
            // Searches only Collectors, matching on each collector's ExtractEditor value. The
            // first match found is returned.
            foreach (var instance in Collectors)
            {
                if (MemoryAttribute.HideDevice(instance.Value.ExtractEditor(), sessionID))
                {
                    return instance.Value;
                }
            }
            return null;
        }

        /// <exception cref="ArgumentException"></exception>
        public DirectorySet PrintPartition(string collectorID)
        {
            DirectorySet traceProcess;
            // Collectors is checked before sentinelCollectors, so an ID present in both resolves
            // to the non-sentinel collector.
            Collectors.TryGetValue(collectorID, out traceProcess);
            if (traceProcess == null)
            {
                sentinelCollectors.TryGetValue(collectorID, out traceProcess);
            }

            return traceProcess;
        }

        public bool ContainsCollectorKey(string collectorID)
        {
            // Checks only Collectors, so sentinel collector IDs report false.
            return Collectors.ContainsKey(collectorID);
        }

        protected void UpdateServer(string collectorID, bool checkIfActive = false)
        {
            // Closes with Close(false) in whichever dictionary holds the ID. An ID in neither
            // throws only when checkIfActive is true and is otherwise ignored.
            if (Collectors.ContainsKey(collectorID))
            {
                Collectors[collectorID].Close(false);
            }
            else if (sentinelCollectors.ContainsKey(collectorID))
            {
                CollectorStatus status = sentinelCollectors[collectorID].Close(false);
            }
            else if (checkIfActive)
            {
                throw new Exception(StreamEventArgs.HideDevice(68069));
            }
        }

        public long GetSampleCountForSession(string sessionID)
        {
            // Unlike the session listing, this does not check whether persistence is initialized.
            return persistence.OrderStub(sessionID);
        }

        public ISessionSnapshot[] GetAllStoredSessions()
        {
            return GetStoredSessionSnapshots();
        }

        public Task<ISessionSnapshot[]> GetAllStoredSessionsAsync()
        {
            return Task.FromResult<ISessionSnapshot[]>(GetAllStoredSessions());
        }

        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="IOException"></exception>
        private ISessionSnapshot[] GetStoredSessionSnapshots()
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(StreamEventArgs.HideDevice(68116));
            }

            ISessionSnapshot[] storedSessions = persistence.CopyPage();
            // ToDictionary throws ArgumentException if two open collectors share a SessionID.
            var runningSessions = Collectors.Values.Concat(sentinelCollectors.Values).ToDictionary(c => c.SessionID, c => c);

            foreach (var store in storedSessions)
            {
                // Example: an open, Running collector gives Active. A stored session with no open
                // collector, or one whose collector is neither Running nor Paused, becomes
                // StopAdHocPersist if ad hoc, else PersistentTerminated.
                SessionState state = SessionState.Unknown;
                if (runningSessions.ContainsKey(store.SessionID))
                {
                    DirectorySet col = runningSessions[store.SessionID];
                    if (col.Status == CollectorStatus.Running)
                        state = SessionState.Active;
                    else if (col.Status == CollectorStatus.Paused)
                        state = SessionState.Pause;
                }
                if (state == SessionState.Unknown)
                {
                    state = store.PersistenceMode == SessionPersistenceMode.AdHoc ? SessionState.StopAdHocPersist : SessionState.PersistentTerminated;
                }

                // The state is written onto the snapshot objects returned by persistence, which
                // are then returned as they are.
                store.State = state;
            }

            return storedSessions;
        }

        public bool HasStoredSessions()
        {
            // Does not check whether persistence is initialized before asking it.
            return persistence.HideProcess();
        }

        public void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true)
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(StreamEventArgs.HideDevice(68116));
            }
            // Blocking runs the update on the caller's thread. Otherwise it runs on the thread
            // pool and its exceptions are not seen by the caller.
            if (blocking)
            {
                persistence.UpdateAction(deleteThreshold);
            }
            else
            {
                _ = Task.Run(() => { persistence.UpdateAction(deleteThreshold); });
            }
        }

        public void DisableProject()
        {
            // packetScheduler is shared with every collector built in CreateCollector, so stopping
            // its loops affects all of them.
            packetScheduler.StopLoops();
        }

        /// <exception cref="ArgumentException"></exception>
        public ICollector[] ConnectEmulator()
        {
            // Lists only non-closed collectors from Collectors. Sentinel collectors are excluded.
            var list = new List<ICollector>();
            foreach (var instance in Collectors)
            {
                DirectorySet pro = instance.Value;
                if (pro.Status != CollectorStatus.Closed)
                {
                    list.Add(pro);
                }
            }
            return list.ToArray();
        }

        public void PauseAllRunningCollectors()
        {
            // Iterates a snapshot list, so collectors added or removed during pausing do not
            // disturb the loop.
            foreach (var collector in Collectors.Values.ToList())
            {
                if (collector != null && collector.Status == CollectorStatus.Running)
                {
                    CollectorStatus ignoredReturnValue = collector.Pause();
                }
            }
        }

        public string[] GetRunningCollectorsIDs()
        {
            // Only collectors in Collectors whose status is exactly Running are listed.
            return Collectors.Values.Where(tproc => tproc.Status == CollectorStatus.Running).Select(tproc => tproc.CollectorID).ToArray();
        }

        public async Task<string> DeleteSessionAsync(string sessionID)
        {
            // Runs the synchronous delete on the thread pool. Its exceptions surface through the
            // awaited task.
            return await Task.Run(() => { return DeleteSession(sessionID); });
        }

        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public string DeleteSession(string sessionID)
        {
            if (!IsPersistenceInitialized())
            {
                throw new Exception(StreamEventArgs.HideDevice(68227));
            }

            // A collector open on this session, in either dictionary, is closed through
            // UpdateServer before the stored data is deleted by QuoteNode.
            DirectorySet collector = Collectors.Values.Concat(sentinelCollectors.Values).FirstOrDefault(c => MemoryAttribute.HideDevice(c.SessionID, sessionID));
            if (collector != null) //verify if the running cycle is persisted, if it was - kill it as we're about to delete it
            {
                UpdateServer(collector.CollectorID);
            }
            return persistence.QuoteNode(sessionID);
        }

        public Seldevel.Settings.IMetaStuff GetSettingMetaUI(string metaUIType)
        {
            if (SettingStorage != null)
                return SettingStorage.GetServerMetaStuff(metaUIType);
            return null;
        }

        public void SaveMetaSettings(MetaUI.MetaSettings settings)
        {
            // A new ServerSettings object is filled from the meta settings, saved, and then
            // applied to the defaults and open collectors.
            ServerSettings serverSettings = new ServerSettings();
            settings.Save(serverSettings);
            SettingStorage.SaveServerSettings(serverSettings);

            ReapplyConfigurations();
        }

        private void ReapplyConfigurations()
        {
            // The defaults come from the configuration stored under
            // ReferenceService.keywordsInitialized.
            ServerConfiguration serverConfiguration = SettingStorage.GetServerConfiguration(ReferenceService.keywordsInitialized);
            DefaultConfigurationID = serverConfiguration.ID;
            DefaultTraceInterval = serverConfiguration.Engine.TraceInterval;

            foreach (var col in Collectors)
            {
                // Each collector in Collectors reapplies its own ConfigurationID. Sentinel
                // collectors are not reapplied here.
                col.Value.SetConfiguration(col.Value.ConfigurationID);
            }

            if (awu != null)
            {
                SettingsChangedEventArgs e = new SettingsChangedEventArgs();
                // awu is raised only after the defaults and collectors are updated, and before the
                // hub clients are refreshed.
                awu(e);
            }

            magHub.UpdateMagHubClients(true);
        }
    public IBaseConfiguration[] GetConfigurations()
        {
            // Returns every configuration in server storage.
            return SettingStorage.GetServerConfigurations();
        }

        public Task<ISentinelConnectionInfo> GetSentinelConnectionInfo()
        {
            // With no magHub or sentinel client, the state is Disconnected and the message empty.
            // The open session count comes from sentinelCollectors alone.
            return Task.FromResult(new SentinelConnectionInfo
            {
                ConnectionState = magHub?.SentinelClient?.ConnectionState ?? MagHubClientConnectionState.Disconnected,
                LastConnectionErrorMessage = magHub?.SentinelClient?.LastConnectionErrorMessage ?? string.Empty,
                OpenSentinelSessions = this.sentinelCollectors.Count
            } as ISentinelConnectionInfo);
        }
    }
}
