/*
 * Client-side proxy that passes most calls to a remote service through the inherited
 * DoRemoteFunction and DoRemoteFunctionAsync helpers. Each call names its remote member by passing
 * the string that StreamEventArgs.HideDevice returns for a numeric key through GetMemberName. The
 * event accessors hand their handlers to SubscribeEvent and UnsubscribeEvent using keys looked up
 * the same way. The only local state is m_collectorDictionary, which caches collector proxies as
 * TaskCompletionSource entries so that concurrent lookups for one ID share a single remote fetch.
 * GetCollectorByID fills that cache, and CloseCollector and CloseCollectors read its completed
 * entries before making their own remote calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Net;

namespace CoreLib
{
	/// <summary>
	/// Remote-call and event-subscription work comes from Remotable. Apart from the collector cache
	/// methods and SaveCsv, every public member here is a thin wrapper over those base helpers.
	/// </summary>
	public class DockingPaneService: Remoting.Remotable, Seldevel.Controller.IPingServer, IDisposable
	{
		/// <summary>
		/// Maps a collector ID to the pending or finished fetch of its proxy. An entry is added
		/// before the remote fetch starts, so later callers for the same ID wait on it instead of
		/// fetching again. An entry whose fetch fails or returns null is removed. Every access is
		/// made under a lock on the dictionary itself.
		/// </summary>
		Dictionary<string, TaskCompletionSource<Seldevel.Controller.CollectorProxy>> m_collectorDictionary
			= new Dictionary<string, TaskCompletionSource<Seldevel.Controller.CollectorProxy>>();

		/// <summary>
		/// Beyond the base constructor there is no setup, and the collector cache starts empty.
		/// </summary>
		public DockingPaneService(string stubId, Remoting.IClientTransport transport)
			: base(stubId, transport)
		{
		}

		/// <summary>
		/// Every event below uses this pattern. The add and remove accessors pass the handler,
		/// together with the same HideDevice key, to the base class. No delegate field is kept
		/// locally, so subscription bookkeeping lives in Remotable.
		/// </summary>
		public event PluginManager AggregationProcessStateChanged
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(62808)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(62808)); }
		}
		public event IconQueue SessionPersistenceUpdated
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(62869)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(62869)); }
		}
		public event StoreLoader SquadListUpdated
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(62920)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(62920)); }
		}
		public event ClientSite SquadStartedRunning
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(62953)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(62953)); }
		}
		public event EmulatorSet CollectionStatusEvent
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(62992)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(62992)); }
		}
		public event SelectionStream LoadPackage
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63035)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63035)); }
		}
		public event AspectSite SettingsChangedEvent
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63070)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63070)); }
		}
		public event TreeNodeDictionary SummaryListUpdated
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63111)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63111)); }
		}
		public event LineStream MagnetoClientChanged
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63148)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63148)); }
		}
		public event Context MagnetoConnectionChanged
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63189)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63189)); }
		}
		public event MethodHelper SentinelConnectionChanged
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63238)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63238)); }
		}
		public event ReferenceQueue MagnetoSentinelOnlineStatusChanged
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63289)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63289)); }
		}
		public event PluginQueue SentinelOfflineNotification
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63358)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63358)); }
		}
		public event ConditionSite MagHubProtocolConfigured
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63413)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63413)); }
		}
		public event BuilderInvoker MagnetoClientConnectionChanged
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63462)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63462)); }
		}
		public event DeploymentDesigner SentinelLndDeviceDataReceived
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63523)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63523)); }
		}
		public event DockingPaneContext MagHubMessageNeedsDisplayed
		{
			add { SubscribeEvent(value, StreamEventArgs.HideDevice(63582)); }
			remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(63582)); }
		}

		/// <summary>
		/// This is a blocking call that returns whatever string the remote member yields.
		/// </summary>
		public string GetCustomDataFolder()
		{
			return DoRemoteFunction<string>(GetMemberName(StreamEventArgs.HideDevice(63637)));
		}

		/// <summary>
		/// Returns the cached proxy for an ID, fetching it remotely the first time it is asked for.
		/// The result can be null when the server has no such collector. A remote failure is
		/// rethrown both to the fetching caller and to every caller waiting on the same entry.
		/// </summary>
		public Seldevel.Controller.ICollector GetCollectorByID(string collectorID)
		{
			// A null ID returns null before the cache is touched, because a Dictionary throws
			// ArgumentNullException on a null key.
			if (collectorID == null)
			{
				return null;
			}
			TaskCompletionSource<Seldevel.Controller.CollectorProxy> taskCompletionSource;
			// This flag is set only by the caller that created the cache entry. That caller alone
			// makes the remote fetch and completes the task.
			bool flag = false;
			// The lookup and the insert happen in one locked step, so two threads asking for the
			// same ID cannot both create an entry. For example, threads X and Y ask for "A"
			// together. X inserts the entry and fetches, while Y finds X's entry and blocks at the
			// final GetResult until X completes it.
			lock (m_collectorDictionary)
			{
				if (!m_collectorDictionary.TryGetValue(collectorID, out taskCompletionSource))
				{
					flag = true;
					taskCompletionSource = new TaskCompletionSource<Seldevel.Controller.CollectorProxy>();
					m_collectorDictionary.Add(collectorID, taskCompletionSource);
				}
			}
			if (flag)
			{
				try
				{
					// The fetch runs outside the lock, so lookups for other IDs are not held up
					// while it is in flight.
					Seldevel.Controller.CollectorProxy value = DoRemoteFunction<Seldevel.Controller.CollectorProxy>(GetMemberName(StreamEventArgs.HideDevice(63676)), new object[] { collectorID });
					if (value != null)
					{
						// Both handlers are attached before SetResult, so no caller receives the
						// proxy until they are in place. This first handler passes each status
						// change's NewStatus to CloseStore on the same proxy.
						value.SubscribeEventFirstCalled(StreamEventArgs.HideDevice(60806), new EmulatorSet(delegate(Seldevel.Controller.ICollectorStatusEventArgs args)
						{
							value.CloseStore(args.NewStatus);
						}));
						// The second handler takes no arguments and calls NavigateRegistry on the
						// proxy.
						value.SubscribeEventFirstCalled(StreamEventArgs.HideDevice(53180), new Action(delegate
						{
							value.NavigateRegistry();
						}));
						taskCompletionSource.SetResult(value);
					}
					else
					{
						// A null proxy is not cached. The entry is dropped before the task
						// completes with null, so current waiters also get null and the next call
						// for this ID asks the server again.
						lock (m_collectorDictionary)
						{
							m_collectorDictionary.Remove(collectorID);
						}
						taskCompletionSource.SetResult(null);
						return null;
					}
				}
				catch (Exception ex)
				{
					// Faulting the task passes the exception to every caller waiting on this
					// entry. The entry is removed from the dictionary, so a later call for this ID
					// asks the server again.
					lock (m_collectorDictionary)
					{
						m_collectorDictionary.Remove(collectorID);
					}
					taskCompletionSource.SetException(ex);
					throw;
				}
			}
			// The creating caller and any waiters all finish here. GetAwaiter().GetResult() blocks
			// until the task completes, and on a fault it rethrows the original exception rather
			// than an AggregateException.
			return taskCompletionSource.Task.GetAwaiter().GetResult();
		}

		/// <summary>
		/// Runs the blocking lookup on the thread pool. Callers still share the same cache and the
		/// same in-flight fetch.
		/// </summary>
		public Task<Seldevel.Controller.ICollector> GetCollectorByIDAsync(string collectorID)
		{
			return Task.Run(() => GetCollectorByID(collectorID));
		}

		/// <summary>
		/// The session ID is sent unchanged as the only argument, and the call blocks until the
		/// string result returns.
		/// </summary>
		public string GetCollectorIDBySessionID(string sessionID)
		{
			return DoRemoteFunction<string>(GetMemberName(StreamEventArgs.HideDevice(63709)), new object[] { sessionID });
		}

		public void UseMagHubConfigUrl(string urlConfig, bool selfConfig)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(63760)), new object[] { urlConfig, selfConfig });
		}

		/// <summary>
		/// Returns the remote task directly. The six arguments travel as a positional object array,
		/// so their order here must match the remote member's parameters.
		/// </summary>
		public Task<bool> StartLndOnSentinel(long sentinelID, string requestGuid, bool useArp, bool useSsdp, bool useSubnetping, bool useZeroconf)
		{
			return DoRemoteFunctionAsync<bool>(GetMemberName(StreamEventArgs.HideDevice(63797)), new object[] { sentinelID, requestGuid, useArp, useSsdp, useSubnetping, useZeroconf });
		}

		public Task<bool> StopLndOnSentinel(long sentinelID, string requestGuid)
		{
			return DoRemoteFunctionAsync<bool>(GetMemberName(StreamEventArgs.HideDevice(63834)), new object[] { sentinelID, requestGuid });
		}

		public Task<Seldevel.Model.ISentinelConnectionInfo> GetSentinelConnectionInfo()
		{
			return DoRemoteFunctionAsync<Seldevel.Model.ISentinelConnectionInfo>(GetMemberName(StreamEventArgs.HideDevice(63869)));
		}

		public Task<Seldevel.Model.IMagnetoConnectionInfo> GetMagnetoConnectionInfo()
		{
			return DoRemoteFunctionAsync<Seldevel.Model.IMagnetoConnectionInfo>(GetMemberName(StreamEventArgs.HideDevice(63920)));
		}

		public Task<string> EnableMagnetoFromLicense(string magnetoName)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(63969)), new object[] { magnetoName });
		}

		public void DisableController()
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(64018)));
		}

		public Task DisableLocalAgent()
		{
			return DoRemoteFunctionAsync(GetMemberName(StreamEventArgs.HideDevice(64053)));
		}

		public Task<Seldevel.Persistence.ISessionSnapshot[]> GetUnloadedMagnetoSessions()
		{
			return DoRemoteFunctionAsync<Seldevel.Persistence.ISessionSnapshot[]>(GetMemberName(StreamEventArgs.HideDevice(64088)));
		}

		public Task<bool> IsMagnetoEnabledAsync()
		{
			return DoRemoteFunctionAsync<bool>(GetMemberName(StreamEventArgs.HideDevice(64141)));
		}

		public Task<bool> IsSentinelEnabled()
		{
			return DoRemoteFunctionAsync<bool>(GetMemberName(StreamEventArgs.HideDevice(64184)));
		}

		/// <summary>
		/// The TimeSpan, long and bool values are boxed into the argument array, and the returned
		/// task carries the remote string.
		/// </summary>
		public Task<string> CreateNewTraceOnSentinel(string targetDescription, string configID, TimeSpan traceInterval, long sentinelID, bool waitForFirstTrace)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(64219)), new object[] { targetDescription, configID, traceInterval, sentinelID, waitForFirstTrace });
		}

		/// <summary>
		/// This is the blocking counterpart of CreateNewTraceAsync, taking the same seven arguments
		/// in the same order. Each of the two methods looks up its remote name under its own key.
		/// </summary>
		public string CreateNewTrace(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart)
		{
			return DoRemoteFunction<string>(GetMemberName(StreamEventArgs.HideDevice(64268)), new object[] { targetDescription, targetIP, targetHostname, configID, traceInterval, newSessionID, autoStart });
		}

		public Task<string> CreateNewTraceAsync(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(64297)), new object[] { targetDescription, targetIP, targetHostname, configID, traceInterval, newSessionID, autoStart });
		}

		public string LoadSession(string sessionID)
		{
			return DoRemoteFunction<string>(GetMemberName(StreamEventArgs.HideDevice(64336)), new object[] { sessionID });
		}

		public string DeleteSession(string sessionID)
		{
			return DoRemoteFunction<string>(GetMemberName(StreamEventArgs.HideDevice(64359)), new object[] { sessionID });
		}

		/// <summary>
		/// Awaits the remote task, so a remote failure surfaces when the caller awaits this method.
		/// </summary>
		public async Task<string> DeleteSessionAsync(string sessionID)
		{
			return await DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(111443)), new object[] { sessionID });
		}

		public bool ContainsCollectorKey(string collectorID)
		{
			// Here the remote name is the C# method name, taken with nameof rather than looked up
			// through HideDevice. Renaming this method therefore changes the name sent to the
			// server.
			return DoRemoteFunction<bool>(nameof(ContainsCollectorKey), new object[] { collectorID });
		}

		public void CloseAdHocsSessions()
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(64386)));
		}

		public bool IsPersistenceInitialized()
		{
			return DoRemoteFunction<bool>(GetMemberName(StreamEventArgs.HideDevice(64425)));
		}

		/// <summary>
		/// Only the base cleanup runs, and the collector cache is not cleared here.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
		}

		public long GetSampleCountForSession(string sessionID)
		{
			return DoRemoteFunction<long>(GetMemberName(StreamEventArgs.HideDevice(64474)), new object[] { sessionID });
		}

		public Seldevel.Persistence.ISessionSnapshot[] GetAllStoredSessions()
		{
			return DoRemoteFunction<Seldevel.Persistence.ISessionSnapshot[]>(GetMemberName(StreamEventArgs.HideDevice(64523)));
		}

		public Task<Seldevel.Persistence.ISessionSnapshot[]> GetAllStoredSessionsAsync()
		{
			return DoRemoteFunctionAsync<Seldevel.Persistence.ISessionSnapshot[]>(GetMemberName(StreamEventArgs.HideDevice(64564)));
		}

		/// <summary>
		/// The call blocks and returns the snapshot array exactly as the remote side produced it.
		/// </summary>
		public Seldevel.Persistence.ISessionSnapshot[] OrderXmlFile()
		{
			return DoRemoteFunction<Seldevel.Persistence.ISessionSnapshot[]>(GetMemberName(StreamEventArgs.HideDevice(64615)));
		}

		public bool HasStoredSessions()
		{
			return DoRemoteFunction<bool>(GetMemberName(StreamEventArgs.HideDevice(64664)));
		}

		public bool HasAnyCollectors()
		{
			return DoRemoteFunction<bool>(GetMemberName(StreamEventArgs.HideDevice(64699)));
		}

		public void ThrowTextException()
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(64732)));
		}

		/// <summary>
		/// Both counts come from the server and are not derived from the local collector cache.
		/// </summary>
		public int CollectorCount()
		{
			return DoRemoteFunction<int>(GetMemberName(StreamEventArgs.HideDevice(64769)));
		}

		public int RunningCollectorCount()
		{
			return DoRemoteFunction<int>(GetMemberName(StreamEventArgs.HideDevice(64798)));
		}

		public string[] GetRunningCollectorsIDs()
		{
			return DoRemoteFunction<string[]>(GetMemberName(StreamEventArgs.HideDevice(64841)));
		}

		public Task<string> GetSentinelConfigLink(string sentinelUniqueId)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(64888)), new object[] { sentinelUniqueId });
		}

		public Task<string> GetAutoSentinelConfigLink()
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(64931)));
		}

		public Task<string> SendSentinelAutoConfigLink(string destinationEmail)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(64982)), new object[] { destinationEmail });
		}

		/// <summary>
		/// The returned proxy is given this service's Transport before it is handed back to the
		/// caller.
		/// </summary>
		public Seldevel.Model.IProgressInfo CreateProgressInfo()
		{
			Seldevel.Model.ProgressInfoProxy progressInfoProxy = DoRemoteFunction<Seldevel.Model.ProgressInfoProxy>(GetMemberName(StreamEventArgs.HideDevice(65035)));
			progressInfoProxy.SetTransport(Transport);
			return progressInfoProxy;
		}

		/// <summary>
		/// The whole file travels as a single byte array inside the argument list, with no chunking
		/// at this layer.
		/// </summary>
		public async Task<string> LoadPP2(byte[] fileBytes, string loaderID, int numOfSamples, bool importToDB, string newSessionID, string targetDescription)
		{
			return await DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(111480)), new object[] { fileBytes, loaderID, numOfSamples, importToDB, newSessionID, targetDescription });
		}

		public Task<byte[]> HideProcess(string collectorID, int sampleCount, Seldevel.Licensing.ILicense license)
		{
			return DoRemoteFunctionAsync<byte[]>(GetMemberName(StreamEventArgs.HideDevice(65072)), new object[] { collectorID, sampleCount, license });
		}

		/// <summary>
		/// The DateTime bounds, the sample limit and the license object are sent as positional
		/// arguments, and the remote byte array is returned as the task result.
		/// </summary>
		public Task<byte[]> SavePP2(string collectorID, DateTime startTime, DateTime endTime, int maxSampleCount, Seldevel.Licensing.ILicense license)
		{
			return DoRemoteFunctionAsync<byte[]>(GetMemberName(StreamEventArgs.HideDevice(65072)), new object[] { collectorID, startTime, endTime, maxSampleCount, license });
		}

		public void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", AspectEditor focusRange = null)
		{
			throw new InvalidOperationException();
		}

		public void CopyPage(int dialogTabIndex)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(65087)), new object[] { dialogTabIndex });
		}

		public Seldevel.Settings.IMetaStuff GetSettingMetaUI(string metaUIType)
		{
			return DoRemoteFunction<Seldevel.Settings.IMetaStuff>(GetMemberName(StreamEventArgs.HideDevice(65112)), new object[] { metaUIType });
		}

		public void SaveMetaSettings(MetaUI.MetaSettings settings)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(65145)), new object[] { settings });
		}

		public Seldevel.Settings.IBaseConfiguration[] GetConfigurations()
		{
			return DoRemoteFunction<Seldevel.Settings.IBaseConfiguration[]>(GetMemberName(StreamEventArgs.HideDevice(65178)));
		}

		/// <summary>
		/// The result is typed as IEnumerable and is not materialised here, so callers get whatever
		/// collection the remote call produced.
		/// </summary>
		public Task<IEnumerable<Seldevel.Controller.ClientSentinelInfo>> GetSentinels()
		{
			return DoRemoteFunctionAsync<IEnumerable<Seldevel.Controller.ClientSentinelInfo>>(GetMemberName(StreamEventArgs.HideDevice(65213)));
		}

		public Task<Seldevel.Controller.ClientSentinelInfo> CreateSentinel(string sentinelName)
		{
			return DoRemoteFunctionAsync<Seldevel.Controller.ClientSentinelInfo>(GetMemberName(StreamEventArgs.HideDevice(65238)), new object[] { sentinelName });
		}

		public Task DeleteSentinel(string sentinelUniqueID)
		{
			return DoRemoteFunctionAsync(GetMemberName(StreamEventArgs.HideDevice(65267)), new object[] { sentinelUniqueID });
		}

		public Task<Seldevel.Controller.SentinelInfoWithSessionCounts> GetSentinelInfo(long hubSentinelID)
		{
			return DoRemoteFunctionAsync<Seldevel.Controller.SentinelInfoWithSessionCounts>(GetMemberName(StreamEventArgs.HideDevice(65296)), new object[] { hubSentinelID });
		}

		/// <summary>
		/// Awaits the remote string before returning it, the same way DeleteSessionAsync does.
		/// </summary>
		public async Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail)
		{
			return await DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(111495)), new object[] { sentinelUniqueID, destinationEmail });
		}

		public Task<string> TestMagnetoConfiguration(string configUrl)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(65327)), new object[] { configUrl });
		}

		public Task<string> TestSentinelConfiguration(string configUrl)
		{
			return DoRemoteFunctionAsync<string>(GetMemberName(StreamEventArgs.HideDevice(65376)), new object[] { configUrl });
		}

		public Seldevel.Model.ISummary GetAllTargetsSummary()
		{
			return DoRemoteFunction<Seldevel.Model.ISummary>(GetMemberName(StreamEventArgs.HideDevice(65427)));
		}

		public Seldevel.Model.ISummary CreateNewSummary(string name)
		{
			return DoRemoteFunction<Seldevel.Model.ISummary>(GetMemberName(StreamEventArgs.HideDevice(65468)), new object[] { name });
		}

		public Seldevel.Model.ISummary CreateNewSummaryAutoNamed()
		{
			return DoRemoteFunction<Seldevel.Model.ISummary>(GetMemberName(StreamEventArgs.HideDevice(65501)));
		}

		public List<Seldevel.Model.ISummaryDetails> GetAllSummaryDetails()
		{
			return DoRemoteFunction<List<Seldevel.Model.ISummaryDetails>>(GetMemberName(StreamEventArgs.HideDevice(65552)));
		}

		public void DeleteAllSummaries()
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(65593)));
		}

		public Seldevel.Settings.IMetaStuff GetPacketTypeMeta(string genName)
		{
			return DoRemoteFunction<Seldevel.Settings.IMetaStuff>(GetMemberName(StreamEventArgs.HideDevice(65630)), new object[] { genName });
		}

		public MetaUI.MetaSettings GetNewServerConfig()
		{
			return DoRemoteFunction<MetaUI.MetaSettings>(GetMemberName(StreamEventArgs.HideDevice(65665)));
		}

		public Task<Seldevel.Model.IHostStatDef[]> GetAllHostStatDefs()
		{
			return DoRemoteFunctionAsync<Seldevel.Model.IHostStatDef[]>(GetMemberName(StreamEventArgs.HideDevice(65702)));
		}

		/// <summary>
		/// The blocking and async variants look up their remote names under different keys but take
		/// no arguments.
		/// </summary>
		public Seldevel.Persistence.ISquad[] GetAllStoredSquads()
		{
			return DoRemoteFunction<Seldevel.Persistence.ISquad[]>(GetMemberName(StreamEventArgs.HideDevice(65739)));
		}

		public Task<Seldevel.Persistence.ISquad[]> GetAllStoredSquadsAsync()
		{
			return DoRemoteFunctionAsync<Seldevel.Persistence.ISquad[]>(GetMemberName(StreamEventArgs.HideDevice(65776)));
		}

		public Seldevel.Persistence.ISquad GetRunningSquad()
		{
			return DoRemoteFunction<Seldevel.Persistence.ISquad>(GetMemberName(StreamEventArgs.HideDevice(65823)));
		}

		public Seldevel.Persistence.ISquad StartNewSquad(string description)
		{
			return DoRemoteFunction<Seldevel.Persistence.ISquad>(GetMemberName(StreamEventArgs.HideDevice(65854)), new object[] { description });
		}

		public void RenameSquad(string description)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(65881)), new object[] { description });
		}

		/// <summary>
		/// The squad GUID is sent as a string, and the result type comes from the remote side
		/// unchanged.
		/// </summary>
		public Seldevel.Controller.OpenSquadResult OpenSquad(string squadGuid)
		{
			return DoRemoteFunction<Seldevel.Controller.OpenSquadResult>(GetMemberName(StreamEventArgs.HideDevice(65904)), new object[] { squadGuid });
		}

		public void DeleteSquad(string squadGuid)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(65923)), new object[] { squadGuid });
		}

		public void RenameOtherSquad(string squadGuid, string description)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(65946)), new object[] { squadGuid, description });
		}

		public void DeleteSummary(string summaryUniqueID)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(65979)), new object[] { summaryUniqueID });
		}

		public Seldevel.Model.ISummary FindSummaryByUniqueID(string summaryUniqueID)
		{
			return DoRemoteFunction<Seldevel.Model.ISummary>(GetMemberName(StreamEventArgs.HideDevice(66006)), new object[] { summaryUniqueID });
		}

		/// <summary>
		/// blocking defaults to true and is forwarded as the second argument. This method does not
		/// act on its value itself.
		/// </summary>
		public void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(66049)), new object[] { deleteThreshold, blocking });
		}

		public Seldevel.Controller.ICollectorSessionData[] GetCollectorSessionData()
		{
			return DoRemoteFunction<Seldevel.Controller.ICollectorSessionData[]>(GetMemberName(StreamEventArgs.HideDevice(66098)));
		}

		/// <summary>
		/// Closes the matching cached proxy locally unless it is already closed, then makes the
		/// remote call. The remote call happens even when no cached proxy matched.
		/// </summary>
		public void CloseCollector(string collectorID)
		{
			Seldevel.Controller.ICollector collector;
			lock (m_collectorDictionary)
			{
				// Only entries whose task ran to completion are searched, so Task.Result cannot
				// block while the lock is held. Matching uses the proxy's own CollectorID, not the
				// dictionary key.
				collector = (from t in m_collectorDictionary.Values
					where t.Task.Status == TaskStatus.RanToCompletion
					select t).FirstOrDefault(t => t.Task.Result.CollectorID == collectorID)?.Task.Result;
			}
			// A missing proxy counts as Closed, which skips the local close below.
			Seldevel.Controller.CollectorStatus collectorStatus = collector?.GetStatus() ?? Seldevel.Controller.CollectorStatus.Closed;
			// Collectors that are already Closed are not closed a second time.
			if (collector != null && collectorStatus != Seldevel.Controller.CollectorStatus.Closed)
			{
				collector.Close(false);
			}
			// The remote call comes after the local close, so the proxy's Close has returned
			// before this step starts.
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(66145)));
		}

		/// <summary>
		/// Runs CloseCollector on the thread pool, using stubId as the collector ID.
		/// </summary>
		public Task OrderStub(string stubId)
		{
			return Task.Run(delegate
			{
				CloseCollector(stubId);
			});
		}

		public void CloseDownSquad()
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(66174)));
		}

		/// <summary>
		/// Closes each cached, completed proxy that is not already Closed, then makes a single
		/// remote call. It uses Close(true) where CloseCollector uses Close(false).
		/// </summary>
		public void CloseCollectors()
		{
			Seldevel.Controller.ICollector[] array;
			lock (m_collectorDictionary)
			{
				// The proxies are copied into an array under the lock and closed after the lock is
				// released, so slow GetStatus or Close calls do not block GetCollectorByID. The
				// cache entries themselves are left in place.
				array = (from t in m_collectorDictionary.Values
					where t.Task.Status == TaskStatus.RanToCompletion
					select t.Task.Result).ToArray();
			}
			Seldevel.Controller.ICollector[] array2 = array;
			foreach (Seldevel.Controller.ICollector collector in array2)
			{
				// As in CloseCollector, a null element counts as Closed and is skipped.
				Seldevel.Controller.CollectorStatus collectorStatus = collector?.GetStatus() ?? Seldevel.Controller.CollectorStatus.Closed;
				if (collectorStatus != Seldevel.Controller.CollectorStatus.Closed)
				{
					collector.Close(true);
				}
			}
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(66203)));
		}

		public Seldevel.Model.IProgressInfo GetAggregationProcessInfo()
		{
			return DoRemoteFunction<Seldevel.Model.IProgressInfo>(GetMemberName(StreamEventArgs.HideDevice(66234)));
		}

		public void PauseAllRunningCollectors()
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(66285)));
		}

		/// <summary>
		/// The config ID is sent as the only argument, and the call blocks until the configuration
		/// returns.
		/// </summary>
		public Seldevel.Settings.IBaseConfiguration GetConfiguration(string configID)
		{
			return DoRemoteFunction<Seldevel.Settings.IBaseConfiguration>(GetMemberName(StreamEventArgs.HideDevice(66336)), new object[] { configID });
		}

		public string GetDefaultConfigID()
		{
			return DoRemoteFunction<string>(GetMemberName(StreamEventArgs.HideDevice(66369)));
		}

		/// <summary>
		/// The TimeSpan arrives as the generic result type of the remote call.
		/// </summary>
		public TimeSpan GetDefaultTraceInterval()
		{
			return DoRemoteFunction<TimeSpan>(GetMemberName(StreamEventArgs.HideDevice(66406)));
		}

		/// <summary>
		/// The three arguments are sent in the order summary, collector, host, matching the remote
		/// member's parameters.
		/// </summary>
		public void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID)
		{
			DoRemoteFunction(GetMemberName(StreamEventArgs.HideDevice(66453)), new object[] { summaryUniqueID, collectorID, hostID });
		}

		public string GetServerVersion()
		{
			return DoRemoteFunction<string>(GetMemberName(StreamEventArgs.HideDevice(66486)));
		}

		public string[] GetDatabaseIntegrity()
		{
			return DoRemoteFunction<string[]>(GetMemberName(StreamEventArgs.HideDevice(66519)));
		}

		/// <summary>
		/// The call blocks and returns the bundle built on the remote side.
		/// </summary>
		public Seldevel.ExceptionManagement.ExceptionBundle CreateSupportTicketExceptionBundle()
		{
			return DoRemoteFunction<Seldevel.ExceptionManagement.ExceptionBundle>(GetMemberName(StreamEventArgs.HideDevice(66560)));
		}
	}
}
