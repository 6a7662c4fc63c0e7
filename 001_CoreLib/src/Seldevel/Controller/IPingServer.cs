/*
 * Server-side front end for collectors, stored sessions, squads, summaries, sentinels and magneto
 * connectivity, as well as settings and configurations. Sixteen events report status, settings,
 * squad, summary, aggregation and connection changes. Collectors are reached by string ID, and
 * GetCollectorIDBySessionID maps a session ID to a collector ID, so a caller that starts from a
 * session ID chains it with GetCollectorByID. Many operations come in both a synchronous form and
 * a Task-returning form, and because the interface is IDisposable its owner must dispose it.
 */
namespace Seldevel.Controller
{
    using System.Collections.Generic;
    using System.Net;
    using System.IO;
    using System.Dynamic;
    using System;
    using Seldevel.ExceptionManagement;

    using Seldevel.Alerts;
    using ScreenService;

    using Seldevel.Model;
    using Seldevel.Persistence;
    using Seldevel.Licensing;
    using Seldevel.Settings;
    using CoreLib;

    public interface IPingServer : IDisposable
    {
        event CoreLib.EmulatorSet CollectionStatusEvent;
        event CoreLib.AspectSite SettingsChangedEvent;
        event CoreLib.IconQueue SessionPersistenceUpdated;
        event CoreLib.StoreLoader SquadListUpdated;
        event CoreLib.ClientSite SquadStartedRunning;
        event CoreLib.TreeNodeDictionary SummaryListUpdated;
        event CoreLib.PluginManager AggregationProcessStateChanged;
        event CoreLib.LineStream MagnetoClientChanged;
        event CoreLib.Context MagnetoConnectionChanged;
        event CoreLib.MethodHelper SentinelConnectionChanged;
        event CoreLib.ReferenceQueue MagnetoSentinelOnlineStatusChanged;
        event CoreLib.PluginQueue SentinelOfflineNotification;
        event CoreLib.ConditionSite MagHubProtocolConfigured;
        event CoreLib.BuilderInvoker MagnetoClientConnectionChanged;
        event CoreLib.DeploymentDesigner SentinelLndDeviceDataReceived;
        event CoreLib.DockingPaneContext MagHubMessageNeedsDisplayed;
        IProgressInfo GetAggregationProcessInfo();
        void ThrowTextException();
        bool IsPersistenceInitialized();
        System.Threading.Tasks.Task<ISentinelConnectionInfo> GetSentinelConnectionInfo();
        System.Threading.Tasks.Task<IMagnetoConnectionInfo> GetMagnetoConnectionInfo();
        System.Threading.Tasks.Task<bool> IsMagnetoEnabledAsync();
        System.Threading.Tasks.Task<bool> IsSentinelEnabled();
        /// <summary>
        /// Device discovery on a sentinel is started and stopped by sentinel ID and a request GUID
        /// string, and the four flags are named for ARP, SSDP, subnet ping and Zeroconf.
        /// </summary>
        System.Threading.Tasks.Task<bool> StartLndOnSentinel(long sentinelID, string requestGuid, bool useArp, bool useSsdp, bool useSubnetping, bool useZeroconf);
        System.Threading.Tasks.Task<bool> StopLndOnSentinel(long sentinelID, string requestGuid);
        void UseMagHubConfigUrl(string urlConfig, bool selfConfig);
        string LoadSession(string sessionID);
        /// <summary>
        /// CreateNewTrace and CreateNewTraceAsync take identical parameters, including a new
        /// session ID and an autoStart flag, and both yield a string.
        /// </summary>
        string CreateNewTrace(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart);
        System.Threading.Tasks.Task<string> CreateNewTraceAsync(string targetDescription, IPAddress targetIP, string targetHostname, string configID, TimeSpan traceInterval, string newSessionID, bool autoStart);
        /// <summary>
        /// The sentinel variant takes a sentinel ID in place of a target IP and host name, plus a
        /// flag to wait for the first trace.
        /// </summary>
        System.Threading.Tasks.Task<string> CreateNewTraceOnSentinel(string targetDescription, string configID, TimeSpan traceInterval, long sentinelID, bool waitForFirstTrace);
        string GetCustomDataFolder();
        ICollector GetCollectorByID(string collectorID);
        System.Threading.Tasks.Task<ICollector> GetCollectorByIDAsync(string collectorID);
        string GetCollectorIDBySessionID(string sessionID);
        bool ContainsCollectorKey(string collectorID);
        bool HasAnyCollectors();
        int CollectorCount();
        string[] GetDatabaseIntegrity();
        void CloseCollector(string collectorID);
        int RunningCollectorCount();
        string[] GetRunningCollectorsIDs();
        void PauseAllRunningCollectors();
        ICollectorSessionData[] GetCollectorSessionData();
        IProgressInfo CreateProgressInfo();
        /// <summary>
        /// Imports a file supplied as a byte array; SavePP2 below produces a byte array for a time
        /// range, a sample cap and a license.
        /// </summary>
        System.Threading.Tasks.Task<string> LoadPP2(byte[] fileBytes, string loaderID, int numOfSamples, bool importToDB, string newCollectorID, string targetDescription);
        System.Threading.Tasks.Task<byte[]> SavePP2(string collectorID, DateTime startTime, DateTime endTime, int maxSampleCount, ILicense license);
        /// <summary>
        /// Writes CSV into the given Stream; dateFormat defaults to "u", the .NET universal
        /// sortable pattern yyyy-MM-dd HH:mm:ssZ, while wideFormat defaults to false and focusRange
        /// to null.
        /// </summary>
        void SaveCsv(string collectorID, Stream csvDataStream, bool wideFormat = false, string dateFormat = "u", AspectEditor focusRange = null);
        void CloseAdHocsSessions();
        /// <summary>
        /// DeleteSession returns a string, and DeleteSessionAsync returns a string inside a Task.
        /// </summary>
        string DeleteSession(string sessionID);
        System.Threading.Tasks.Task<string> DeleteSessionAsync(string sessionID);
        ISessionSnapshot[] GetAllStoredSessions();
        System.Threading.Tasks.Task<ISessionSnapshot[]> GetAllStoredSessionsAsync();
        long GetSampleCountForSession(string sessionID);
        System.Threading.Tasks.Task<ISessionSnapshot[]> GetUnloadedMagnetoSessions();
        ISquad[] GetAllStoredSquads();
        System.Threading.Tasks.Task<ISquad[]> GetAllStoredSquadsAsync();
        ISquad GetRunningSquad();
        /// <summary>
        /// blocking defaults to true, so a call that omits it gets the blocking form;
        /// deleteThreshold is a plain int.
        /// </summary>
        void IncrementAdHocLoadCycles(int deleteThreshold, bool blocking = true);
        /// <summary>
        /// Squads are addressed by GUID strings, except for the running squad, which StartNewSquad,
        /// RenameSquad and GetRunningSquad handle without one.
        /// </summary>
        ISquad StartNewSquad(string description);
        void RenameSquad(string description);
        void RenameOtherSquad(string squadGuid, string description);
        OpenSquadResult OpenSquad(string squadGuid);
        void DeleteSquad(string squadGuid);
        IMetaStuff GetSettingMetaUI(string metaUIType);
        MetaUI.MetaSettings GetNewServerConfig();
        IMetaStuff GetPacketTypeMeta(string genName);
        void SaveMetaSettings(MetaUI.MetaSettings settings);
        IBaseConfiguration[] GetConfigurations();
        /// <summary>
        /// Sentinel management is Task-based, and sentinels are looked up by unique string ID
        /// except in GetSentinelInfo, which takes a numeric hub ID.
        /// </summary>
        System.Threading.Tasks.Task<IEnumerable<ClientSentinelInfo>> GetSentinels();
        System.Threading.Tasks.Task<ClientSentinelInfo> CreateSentinel(string sentinelName);
        System.Threading.Tasks.Task DeleteSentinel(string sentinelUniqueID);
        System.Threading.Tasks.Task<SentinelInfoWithSessionCounts> GetSentinelInfo(long hubSentinelID);
        System.Threading.Tasks.Task<string> EnableMagnetoFromLicense(string magnetoName);
        void DisableController();
        System.Threading.Tasks.Task DisableLocalAgent();
        System.Threading.Tasks.Task<string> GetSentinelConfigLink(string sentinelUniqueId);
        System.Threading.Tasks.Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail);
        System.Threading.Tasks.Task<string> TestMagnetoConfiguration(string configUrl);
        System.Threading.Tasks.Task<string> TestSentinelConfiguration(string configUrl);
        System.Threading.Tasks.Task<string> GetAutoSentinelConfigLink();
        System.Threading.Tasks.Task<string> SendSentinelAutoConfigLink(string destinationEmail);
        void CloseCollectors();
        void CloseDownSquad();
        IBaseConfiguration GetConfiguration(string configID);
        string GetDefaultConfigID();
        TimeSpan GetDefaultTraceInterval();
        System.Threading.Tasks.Task<IHostStatDef[]> GetAllHostStatDefs();
        ISummary GetAllTargetsSummary();
        /// <summary>
        /// Summaries are keyed by unique string ID, and AddHostToSummary adds a host by collector
        /// ID and integer host ID.
        /// </summary>
        ISummary CreateNewSummary(string description);
        ISummary CreateNewSummaryAutoNamed();
        List<ISummaryDetails> GetAllSummaryDetails();
        ISummary FindSummaryByUniqueID(string summaryUniqueID);
        void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID);
        void DeleteSummary(string summaryUniqueID);
        void DeleteAllSummaries();
        bool HasStoredSessions();
        string GetServerVersion();
        ExceptionBundle CreateSupportTicketExceptionBundle();
    }
}
