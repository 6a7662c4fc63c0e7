/*
 * Adds three groups of members to ToolboxScope: sample import, Magneto and Sentinel hub
 * operations, and squad and summary management. ImportSampleAsync builds a local collector from a
 * byte sample and names its target. When a persistent store exists it attaches session details,
 * then either processes the collector and reloads it by session ID or flags it to import on start,
 * and registers it paused in both cases. Hub members go through magHub's MagnetoClient, most of
 * them via the Magneto property, which throws when no client is linked. Squad members keep
 * runningSquad in step with SquadStorage and raise the axa, axb and axc handlers; summary members
 * read the running squad's stored rows, so they need a running squad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;

namespace CoreLib
{
    public partial class ToolboxScope
    {
        /// <summary>
        /// Returns the collector's ID, or null if cancellation is seen during the keepSame
        /// processing. When logID is null or empty it is derived from the sample's host name or IP
        /// address.
        /// </summary>
        public async Task<string> ImportSampleAsync(string data, byte[] collectorSample, bool keepSame, string csvPeerId, int csvKeyID, string logID = null)
        {
            // Progress goes to the ProgressInfo registered under csvPeerId in importProgress when
            // there is one, so that caller can watch it.
            ProgressInfo progressInfo = null;
            if (csvPeerId != null)
                this.importProgress.TryGetValue(csvPeerId, out progressInfo);

            // A null csvPeerId, or one with no entry, gets a fresh ProgressInfo on Transport.
            if (progressInfo == null)
                progressInfo = new ProgressInfo(Transport);

            try
            {
                // The collector is created in local mode with zeroed and null extra arguments;
                // only data is passed through.
                var sample = CreateCollector(Seldevel.Controller.CollectorMode.Local, data, 0, null, null, 0);

                // The stream spans the whole byte array; a null collectorSample throws here when
                // Length is read.
                using (var stream = new System.IO.MemoryStream(collectorSample, 0, collectorSample.Length))
                {
                    progressInfo.UpdateProgress(0, StreamEventArgs.HideDevice(112843));
                    // CopyPage fills the sample from the stream and reports into progressInfo. The
                    // editor value is passed only when SolutionScope.HideDevice(EffectiveMode())
                    // is true, otherwise an empty string; csvKeyID is passed unchanged.
                    await MemoryStream.CopyPage(sample, stream, progressInfo, SolutionScope.HideDevice(EffectiveMode()) ? this.productInfo?.EnableEditor : String.Empty, csvKeyID);
                }

                if (string.IsNullOrEmpty(logID))
                {
                    // The host name is used only when it is not blank and
                    // ProcessConverter.HideDevice accepts it. Otherwise the IP address text is
                    // used; for example, an empty host name gives the address string.
                    if (!string.IsNullOrWhiteSpace(sample.OrderStub.HostName) && ProcessConverter.HideDevice(sample.OrderStub.HostName, StreamEventArgs.HideDevice(3397)))
                        logID = sample.OrderStub.HostName;
                    else
                        logID = sample.OrderStub.IPAddress.ToString();
                }

                // The chosen logID becomes the original target here and again on the persistence
                // details below, so both carry the same name.
                sample.UnregisterServer.OriginalTarget = logID;
                // Skipped for in-memory sessions, so the sample then keeps no session details and
                // no AggregateRequests hook.
                if (IsPersistenceInitialized())
                {
                    var sampleDetails = this.persistence.ExtractMethod(sample.ExtractEditor(), sample.OriginalTarget, String.Empty, String.Empty, 0, 0, Seldevel.Controller.CollectorMode.Local);
                    sampleDetails.OriginalTarget = logID;
                    // The session mode follows the server's ad hoc setting: true gives Magneto,
                    // false gives Local.
                    var temporaryAdhocMode = this.SettingStorage.GetServerSettings().AdHocSettings.StartNewSessionsAdHocMode ?
                        SessionPersistenceMode.Magneto :
                        SessionPersistenceMode.Local;
                    sampleDetails.ReduceGroup(temporaryAdhocMode);
                    var mac = this.SettingStorage.GetServerSettings().DynamicDnsSettings.UpdateMode;
                    // The stored DNS update mode is cast straight to DynamicDnsMode, so the two
                    // must share numeric values.
                    sampleDetails.AddStub((DynamicDnsMode)mac);
                    sample.LoadPackage(sampleDetails);
                    sample.AggregateRequests = this.persistence.AggregateSampleRequests;
                }

                // The alias from EditorAttribute replaces the alias name only when it is not
                // empty.
                var alias = EditorAttribute.ExtractEditor(logID).Alias;
                if (!string.IsNullOrEmpty(alias))
                    sample.OrderStub.AliasName = alias;
                // Start and stop times are the first and last keys of SampleSets. An empty set
                // makes First throw InvalidOperationException, which ends the import with an
                // exception.
                sample.FirstStartedAt = sample.Entities.SampleSets.First().Key;
                sample.StoppedAt = sample.Entities.SampleSets.Last().Key;
                if (keepSame)
                {
                    // Close, retention, and reopen
                    progressInfo.UpdateProgress(0, StreamEventArgs.HideDevice(112902));
                    // After each background step a cancellation deletes the persisted session, if
                    // there is one, and returns null without registering anything.
                    await Task.Run(() => sample.UnregisterServer.ExtractMethod(sample.Entities, sample.Hosts, progressInfo));
                    if (progressInfo.CancelTokenSource.IsCancellationRequested)
                    {
                        if (IsPersistenceInitialized())
                            DeleteSession(sample.SessionID);

                        return null;
                    }

                    // The session ID is kept because the collector is closed below and reloaded by
                    // this ID.
                    var sessionID = sample.SessionID;
                    await Task.Run(() => sample.InsertBuilder(progressInfo));
                    if (progressInfo.CancelTokenSource.IsCancellationRequested)
                    {
                        if (IsPersistenceInitialized())
                            DeleteSession(sample.SessionID);

                        return null;
                    }

                    // After Close(false) the collector is reloaded through GetOrLoadCollector, so
                    // the ID returned and registered belongs to the reloaded instance.
                    sample.Close(false);
                    sample = null;
                    sample = await Task.Run(() => GetOrLoadCollector(sessionID, true));
                }
                else
                {
                    // Without keepSame nothing is processed now; the collector is only flagged
                    // RequiresImportToStart.
                    sample.UnregisterServer.OrderXmlFile();
                    sample.RequiresImportToStart = true;
                }

                // Both paths end with a paused collector, which is then registered and connected.
                sample.Status = Seldevel.Controller.CollectorStatus.Paused;

                // Register into controllers after retention is complete
                this.awf?.UnregisterServer(sample, sample.OrderStub, 0);

                this.ConnectStream(sample);

                // Progress reaches 1 only on success; the cancel paths return before this.
                progressInfo.UpdateProgress(1f, null);

                return sample.CollectorID;
            }
            finally
            {
                // The finally block runs on success, cancellation and exception alike.
                // progressInfo is disposed on a background task after 10 seconds, and any fault of
                // that task is logged through awv.Invoke.
                Utils.ProcessQueueList.LogExceptionIfFaulted(Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    progressInfo.Dispose();
                }), awv.Invoke);
            }
        }

        /// <summary>
        /// Returns one of two texts. The first comes only when a current license exists, is
        /// entitled and OK, and the hub enables Magneto; short-circuiting means the hub is not
        /// called without such a license.
        /// </summary>
        public async Task<string> EnableMagnetoFromLicense(string collectorId)
        {
            var licence = this.GetCurrentLicense == null ? null : this.GetCurrentLicense();
            if (licence != null && licence.Entitled && licence.IsOK && await magHub.EnableMagnetoFromLicense(licence.LicenseKeyCode, collectorId, productInfo.EnableEditor))
                return StreamEventArgs.HideDevice(112955);

            return StreamEventArgs.HideDevice(113012);
        }

        /// <summary>
        /// Sentinel collectors are closed and agent settings cleared only when a sentinel ID is
        /// known. The hub deletion runs whenever a Magneto client exists, and the clients are
        /// always updated with false at the end.
        /// </summary>
        public async Task DisableLocalAgent()
        {
            var sentinelGuid = magHub?.SentinelClient?.SentinelUniqueID;
            if (!string.IsNullOrEmpty(sentinelGuid))
            {
                // Close all records for this sentinel
                foreach (var entry in this.sentinelCollectors.Values.ToList())
                {
                    entry.Close(false);
                }
                this.SettingStorage.ClearAgentSettings();
            }

            if (magHub.MagnetoClient != null)
                await DeleteSentinel(sentinelGuid);

            magHub.UpdateMagHubClients(false);
        }

        /// <summary>
        /// Returns null when DisposeLine is true or there is no Magneto client. Otherwise it
        /// returns the cluster's sentinels sorted by UniqueID and caches them in the MagHub client
        /// settings.
        /// </summary>
        public async Task<IEnumerable<ClientSentinelInfo>> GetSentinels()
        {
            if (DisposeLine())
                return null;

            var localClient = magHub?.MagnetoClient;
            if (localClient == null)
                return null;

            var sentinels = await localClient.GetClusterSentinels();
            var localClusterClients = sentinels?.Select(x => ClientSentinelInfo.FromSentinelInfo(x))?.ToList();
            // If the hub returns null, the cached settings are left unchanged and null is
            // returned.
            if (localClusterClients != null)
            {
                localClusterClients = localClusterClients.OrderBy(x => x?.UniqueID).ToList();
                var settings = this.SettingStorage.GetMagHubClientSettings();
                // Locking the settings object serialises the clear, refill and save for every
                // caller that locks the same object.
                lock (settings)
                {
                    settings.SentinelInfos.Clear();
                    settings.SentinelInfos.AddRange(localClusterClients);
                    this.SettingStorage.SaveMagHubClientSettings(settings);
                }
            }

            return localClusterClients;
        }

        /// <summary>
        /// Throws when no Magneto client exists. Otherwise it sends the discovery request and waits
        /// up to 10 seconds for an accepted message whose RequestGuid matches, checked with
        /// MemoryAttribute.HideDevice.
        /// </summary>
        public async Task<bool> StartLndOnSentinel(long destinationSentinelId, string pingRequestGuid, bool enableArp, bool enableSsdp, bool enableSubnetScan, bool enableZeroconf)
        {
            var localClient = magHub?.MagnetoClient;
            if (localClient == null)
                throw new Exception(StreamEventArgs.HideDevice(113178));

            var request = new LndRequestMessage()
            {
                SentinelID = destinationSentinelId,
                MagnetoUniqueID = localClient.MagnetoUniqueID,
                RequestGuid = pingRequestGuid,
                UseProtocolArp = enableArp,
                UseProtocolSsdp = enableSsdp,
                UseProtocolSubnetPing = enableSubnetScan,
                UseProtocolZeroconf = enableZeroconf
            };

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await localClient.SendMessageWithExpectedResponse<LndRequestAcceptedMessage>(cancellationTokenSource.Token, request, response => MemoryAttribute.HideDevice(response.RequestGuid, request.RequestGuid));
            // True is returned once the awaited response call completes; no other result is
            // produced.
            return true;
        }

        /// <summary>
        /// Subscriptions are stored on the axy delegate.
        /// </summary>
        public event PluginManager AggregationProcessStateChanged { add { axy += value; } remove { axy -= value; } }

        public IProgressInfo GetAggregationProcessInfo() => aggregationProgress.TotalProgressInfo;

        /// <summary>
        /// Delegates to UpdateServer with true.
        /// </summary>
        public void CloseCollector(string collectorID) => UpdateServer(collectorID, true);

        /// <summary>
        /// Local and sentinel collectors are closed together, iterating over a copied list.
        /// </summary>
        public void CloseCollectors()
        {
            foreach (var collector in Collectors.Values.Concat(sentinelCollectors.Values).ToList())
                collector.Close(false);
        }

        /// <summary>
        /// Only collectors whose persistence mode is AdHoc are closed.
        /// </summary>
        public void CloseAdHocsSessions()
        {
            foreach (var collector in Collectors.Values.Where(c => c.GetPersistenceMode() == SessionPersistenceMode.AdHoc).ToList())
                collector.Close(false);
        }

        /// <summary>
        /// Pairs each loaded collector's ID with its session ID.
        /// </summary>
        public ICollectorSessionData[] GetCollectorSessionData() => Collectors.Values.Select(c => new CollectorSessionData { CollectorID = c.CollectorID, SessionID = c.SessionID }).ToArray();

        public string[] GetDatabaseIntegrity() => persistence.OrderXmlFile();

        /// <summary>
        /// False when the sessions are kept in memory only.
        /// </summary>
        public bool IsPersistenceInitialized() => persistence != null && !(persistence is ResourceEditor);

        /// <summary>
        /// Wraps a synchronous result in a completed task, as several members below do.
        /// </summary>
        public Task<IHostStatDef[]> GetAllHostStatDefs() => Task.FromResult(StatDefs.UnregisterServer());

        /// <summary>
        /// First throws when no generator has the ID genName.
        /// </summary>
        public Seldevel.Settings.IMetaStuff GetPacketTypeMeta(string genName) => PluginInvoker.GeneratorInfos.First(i => i.ID == genName).GetSettingMeta();

        public MetaUI.MetaSettings GetNewServerConfig() => new MetaUI.MetaSettings(SettingStorage.CreateServerConfiguration());

        public string GetServerVersion() => productInfo.AboutInfo.Version.ToString();

        public Seldevel.Settings.ServerConfiguration DisconnectIcon(string configID) => SettingStorage.GetServerConfiguration(configID);

        /// <summary>
        /// True whenever SettingStorage is set.
        /// </summary>
        public bool LoadBuilder() => SettingStorage != null;

        /// <summary>
        /// Re-resolves the DNS name using the collector's target host ID.
        /// </summary>
        public void RebuildIcon(DirectorySet collector) => collector.ReResolveDnsName(((ICollector)collector).TargetHost.HostID);

        public ISquad GetRunningSquad() => runningSquad;

        public ISquad[] GetAllStoredSquads() => persistence.SquadStorage.HideDevice();

        public Task<ISquad[]> GetAllStoredSquadsAsync() => Task.FromResult(GetAllStoredSquads());

        /// <summary>
        /// Reports whether a client object exists, not whether it is connected; IsSentinelEnabled
        /// works the same way.
        /// </summary>
        public Task<bool> IsMagnetoEnabledAsync() => Task.FromResult(magHub?.MagnetoClient != null);

        public Task<bool> IsSentinelEnabled() => Task.FromResult(magHub?.SentinelClient != null);

        /// <summary>
        /// The Magneto's hub link; without one the hub members fail with the engine's error.
        /// </summary>
        private MagnetoClient Magneto => magHub?.MagnetoClient ?? throw new Exception(StreamEventArgs.HideDevice(113178));

        public async Task<ClientSentinelInfo> CreateSentinel(string sentinelName) => ClientSentinelInfo.FromSentinelInfo(await Magneto.CreateSentinel(sentinelName));

        public Task DeleteSentinel(string sentinelUniqueID) => Magneto.DeleteSentinel(sentinelUniqueID);

        /// <summary>
        /// The hub returns a tuple of the total session count, the associated count and the
        /// sentinel info, which is converted to client form.
        /// </summary>
        public async Task<SentinelInfoWithSessionCounts> GetSentinelInfo(long hubSentinelID)
        {
            var (all, associated, info) = await Magneto.GetSentinelInfo(hubSentinelID);
            return new SentinelInfoWithSessionCounts { AllSessions = all, AssociatedSessions = associated, Info = ClientSentinelInfo.FromSentinelInfo(info) };
        }

        public Task<string> GetSentinelConfigLink(string sentinelUniqueId) => Magneto.GetSentinelConfigLink(sentinelUniqueId);

        public Task<string> GetAutoSentinelConfigLink() => Magneto.GetAutoSentinelConfigLink();

        public Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail) => Magneto.SendSentinelMagicLink(sentinelUniqueID, destinationEmail);

        public Task<string> SendSentinelAutoConfigLink(string destinationEmail) => Magneto.SendSentinelAutoConfigLink(destinationEmail);

        /// <summary>
        /// Without a Magneto client the state is Disconnected and the message empty. The session
        /// count covers only loaded collectors in Magneto mode.
        /// </summary>
        public Task<IMagnetoConnectionInfo> GetMagnetoConnectionInfo() => Task.FromResult<IMagnetoConnectionInfo>(new MagnetoConnectionInfo
        {
            ConnectionState = magHub?.MagnetoClient?.ConnectionState ?? MagHubClientConnectionState.Disconnected,
            LastConnectionErrorMessage = magHub?.MagnetoClient?.LastConnectionErrorMessage ?? string.Empty,
            OpenMagnetoSessions = Collectors.Values.Count(c => c.CollectorMode == CollectorMode.Magneto)
        });

        /// <summary>
        /// Asks the hub to stop and returns true at once, without waiting for any reply.
        /// </summary>
        public Task<bool> StopLndOnSentinel(long sentinelID, string requestGuid)
        {
            magHub.StopDiscovery(sentinelID, requestGuid);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Both tests call the same service and differ only in the config mode.
        /// </summary>
        public Task<string> TestMagnetoConfiguration(string configUrl) => MagHubService.TestConfiguration(configUrl, MagHubConfigMode.Magneto);

        public Task<string> TestSentinelConfiguration(string configUrl) => MagHubService.TestConfiguration(configUrl, MagHubConfigMode.Sentinel);

        /// <summary>
        /// Starts a squad: the running one is closed down first, its rows kept.
        /// </summary>
        public ISquad StartNewSquad(string description)
        {
            // The squad is stored before CloseDownSquad runs. CloseDownSquad clears runningSquad,
            // so the new squad can be assigned only after it.
            var squad = new Squad { Guid = Guid.NewGuid(), Description = description, CreatedTimestamp = DateTime.UtcNow };
            persistence.SquadStorage.EnableEditor(squad);
            CloseDownSquad();
            runningSquad = squad;
            // axa follows changes to the stored squad list; axb receives the new running squad.
            axa?.Invoke();
            axb?.Invoke(runningSquad);
            return squad;
        }

        /// <summary>
        /// Needs a running squad; its new description is saved through the store before axa is
        /// raised.
        /// </summary>
        public void RenameSquad(string description)
        {
            var store = persistence.SquadStorage;
            runningSquad.Description = description;
            store.EnableEditor(runningSquad);
            axa?.Invoke();
        }

        /// <summary>
        /// When the renamed squad is the running one, its in-memory copy is updated too, so it
        /// agrees with the store.
        /// </summary>
        public void RenameOtherSquad(string squadGuid, string description)
        {
            var squad = persistence.SquadStorage.ExtractEditor(squadGuid);
            squad.Description = description;
            persistence.SquadStorage.EnableEditor(squad);
            if (runningSquad?.Guid == squad.Guid) runningSquad.Description = description;
            axa?.Invoke();
        }

        /// <summary>
        /// Closes the running squad's collectors and loads the stored squad's sessions.
        /// </summary>
        public OpenSquadResult OpenSquad(string squadGuid)
        {
            // The session list is read before the running squad is closed down. Each session is
            // then loaded once the new squad is running.
            var squad = persistence.SquadStorage.ExtractEditor(squadGuid);
            var sessions = persistence.SquadStorage.UnregisterServer(squad.DbID);
            CloseDownSquad();
            runningSquad = squad;
            foreach (var session in sessions)
                LoadSession(session.SessionID);
            axb?.Invoke(runningSquad);
            return new OpenSquadResult();
        }

        /// <summary>
        /// Removes the stored squad by its DbID and raises axa.
        /// </summary>
        public void DeleteSquad(string squadGuid)
        {
            var squad = persistence.SquadStorage.ExtractEditor(squadGuid);
            persistence.SquadStorage.JoinBookmark(squad.DbID);
            axa?.Invoke();
        }

        /// <summary>
        /// Closes the local and Magneto collectors; runningSquad is cleared first so that closing them
        /// keeps the squad's session rows (see UncheckDevice).
        /// </summary>
        public void CloseDownSquad()
        {
            runningSquad = null;
            foreach (var collector in Collectors.Values.ToList())
                collector.Close(false);
        }

        /// <summary>
        /// The summary of every loaded target; it is never stored, so it needs no squad.
        /// </summary>
        public ISummary GetAllTargetsSummary() => new Summary(this, new SquadSummary { IsAllTargets = true });

        /// <summary>
        /// Needs a running squad; the row is linked to its DbID and saved before axc is raised.
        /// </summary>
        public ISummary CreateNewSummary(string description)
        {
            var row = new SquadSummary { Guid = Guid.NewGuid(), Description = description };
            var store = persistence.SquadStorage;
            row.SquadDbID = runningSquad.DbID;
            store.HideProcess(row);
            axc?.Invoke();
            return new Summary(this, row);
        }

        /// <summary>
        /// Named by its number among the squad's summaries (the name text is not in the code).
        /// </summary>
        public ISummary CreateNewSummaryAutoNamed() => CreateNewSummary((StoredSummaries().Length + 1).ToString());

        /// <summary>
        /// Reads the running squad's summary rows from the store on each call; nothing is cached.
        /// </summary>
        private ISquadSummary[] StoredSummaries()
        {
            var store = persistence.SquadStorage;
            return store.CopyPage(runningSquad.DbID);
        }

        /// <summary>
        /// The all-targets summary answers to Guid.Empty, the others are looked up in the squad.
        /// </summary>
        public ISummary FindSummaryByUniqueID(string summaryUniqueID)
        {
            // Guid.Empty's string form selects the all-targets summary; an unknown ID returns
            // null.
            if (summaryUniqueID == Guid.Empty.ToString()) return GetAllTargetsSummary();
            var row = StoredSummaries().FirstOrDefault(s => s.Guid.ToString() == summaryUniqueID);
            return row == null ? null : new Summary(this, row);
        }

        /// <summary>
        /// Puts the all-targets summary first, then the stored ones. Each Summary is disposed once
        /// its details have been taken.
        /// </summary>
        public List<ISummaryDetails> GetAllSummaryDetails() => StoredSummaries().Select(r => new Summary(this, r)).Prepend(new Summary(this, new SquadSummary { IsAllTargets = true })).Select(s =>
        {
            using (s) return (ISummaryDetails)SummaryDetails.FromSummary(s);
        }).ToList();

        public void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID)
        {
            // The summary is disposed after the host is added. An unknown ID yields null, and
            // AddHost then throws NullReferenceException.
            using (var summary = FindSummaryByUniqueID(summaryUniqueID))
                summary.AddHost(collectorID, hostID);
        }

        public void DeleteSummary(string summaryUniqueID)
        {
            // First throws InvalidOperationException when no stored summary has this ID.
            var row = StoredSummaries().First(s => s.Guid.ToString() == summaryUniqueID);
            persistence.SquadStorage.OrderStub(row.DbID);
            axc?.Invoke();
        }

        /// <summary>
        /// Removes each row of the running squad by DbID and raises axc once at the end.
        /// </summary>
        public void DeleteAllSummaries()
        {
            foreach (var row in StoredSummaries())
                persistence.SquadStorage.OrderStub(row.DbID);
            axc?.Invoke();
        }

        /// <summary>
        /// Clears the controller settings and updates the hub clients with false.
        /// </summary>
        public void DisableController()
        {
            SettingStorage.ClearControllerSettings();
            magHub.UpdateMagHubClients(false);
        }

        /// <summary>
        /// Stored Magneto sessions that no loaded collector holds.
        /// </summary>
        public Task<ISessionSnapshot[]> GetUnloadedMagnetoSessions() => Task.FromResult(GetAllStoredSessions().Where(s => s.CollectorMode == CollectorMode.Magneto && !Collectors.Values.Any(c => c.SessionID == s.SessionID)).ToArray());

        /// <summary>
        /// Closes every collector, stops the scheduler and its generators, and releases the store.
        /// </summary>
        public override void Dispose()
        {
            // awk is cancelled before the collectors close, the store is released after the
            // scheduler stops, and base.Dispose runs last.
            awk.Cancel();
            CloseCollectors();
            packetScheduler?.StopLoops();
            persistence?.Dispose();
            base.Dispose();
        }
    }
}
