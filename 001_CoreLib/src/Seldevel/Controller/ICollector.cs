/*
 * Controls and queries one trace collector: its identity and target host, its lifecycle through
 * Start, Pause, Close and AdminAppropriation, its persistence and dynamic-DNS modes, its
 * configuration and trace interval, comments, host lookups and statistics over date ranges.
 * Changes are published through ten events whose delegate types are declared in CoreLib. Several
 * reads come as a synchronous method plus a Task-returning twin, such as GetStatus and
 * GetStatusAsync.
 */
namespace Seldevel.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using Seldevel.Common;
    using Seldevel.Model;
    using Seldevel.Persistence;

    public interface ICollector
    {
        IHost TargetHost { get; }
        string CollectorID { get; }
        string SessionID { get; }
        string SentinelID { get; }
        long HubSentinelID { get; }
        string OriginalTarget { get; }
        DateTime FirstStartedAt { get; }

        // Use to determine if the ping server needs to load the entire session to aggregate alert data or not.
        bool RequiresEntireDataAggregation();

        /// <summary>
        /// Of these ten events, PersistenceModeChanged carries
        /// ISessionPersistenceModeChangedEventArgs and TargetHostChanged carries
        /// ITargetHostChangedArgs, through their CoreLib delegates.
        /// </summary>
        event CoreLib.Directory HostHasAlertChanged;
        event CoreLib.PcitureFactory TraceHopEvent;
        event CoreLib.EmulatorSet StatusChanged;
        event CoreLib.TreeNodeTable PersistenceModeChanged;
        event CoreLib.StubInfo DynamicDnsModeChanged;
        event CoreLib.AddinOptions CommentsChanged;
        event CoreLib.AssemblyType HostNameChanged;
        event CoreLib.BitmapDesigner ConfigurationChanged;
        event CoreLib.IconAttribute TraceIntervalChanged;
        event CoreLib.XmlFileList TargetHostChanged;

        System.Threading.Tasks.Task<Seldevel.Persistence.SessionPersistenceMode> GetPersistenceModeAsync();
        Seldevel.Persistence.SessionPersistenceMode GetPersistenceMode();
        /// <summary>
        /// Setting persistence returns a Task, while the dynamic-DNS setter below is synchronous.
        /// </summary>
        System.Threading.Tasks.Task SetPersistenceMode(Seldevel.Persistence.SessionPersistenceMode newMode);
        void SetDynamicDnsMode(DynamicDnsMode newMode);

        bool HostHasAlert(int hostID);
        void SetHostHasAlert(int hostID, bool hasAlert);

        CollectorStatus GetStatus();
        System.Threading.Tasks.Task<CollectorStatus> GetStatusAsync();
        string GetSentinelName();
        System.Threading.Tasks.Task<string> GetSentinelNameAsync();
        /// <summary>
        /// Each lifecycle call returns a CollectorStatus value directly, alongside the separate
        /// GetStatus reads.
        /// </summary>
        CollectorStatus Close(bool allCollectorsClosing);
        CollectorStatus Start();
        CollectorStatus Pause();
        System.Threading.Tasks.Task<CollectorStatus> PauseAsync();
        CollectorStatus AdminAppropriation(bool disable);

        System.Collections.Generic.IList<IComment> GetComments();
        IComment UpdateComment(IComment comment, CommentAction action);
        IHost GetTargetHost();
        IHost GetHost(int hostID);
        /// <summary>
        /// Maps an IP address to the integer host ID that GetHost, RenameHost, ReResolveDnsName and
        /// GetHostEvents take.
        /// </summary>
        int FindHostByIP(IPAddress ip);
        IHost[] GetHosts(int[] hostIDs);

        string GetConfigurationName();
        System.Threading.Tasks.Task<string> GetConfigurationNameAsync();
        void SetConfiguration(string configID);
        string GetConfigurationID();
        System.Threading.Tasks.Task<string> GetConfigurationIDAsync();
        void SetTraceInterval(TimeSpan interval);
        System.Threading.Tasks.Task<TimeSpan> GetTraceIntervalAsync();
        TimeSpan GetTraceInterval();

        IDateTimeRange GetDataTemporals();
        /// <summary>
        /// Takes a time window, a count of extra samples to load before it, and a cap on how many
        /// samples to load.
        /// </summary>
        void EnsureSampleRangeLoaded(DateTime startTime, DateTime endTime, int extraSamplesBefore,
            int maxSamplesToLoad);

        float GetTargetHostAverageLatency(DateTime startTime, DateTime endTime);
        bool HasBeenPersisted();

        /// <summary>
        /// Queries statistics for the chosen host IDs over a window, filtered by stat definition
        /// IDs; GetTraceStats takes the same window and filter but no host IDs.
        /// </summary>
        IRouteHostStats GetTraceStatsByHostIDs(int[] hostIDs, DateTime startDatime, DateTime endDatime,
            int[] StatDefIDs);

        IRouteHostStats GetTraceStats(DateTime startDatime, DateTime endDatime, int[] StatDefIDs);

        void PersistEntities(string progressLoaderID);

        IDataPointBuckets GetDataPointBuckets(int hostID, DateTime startTime, DateTime endTime, long ticksPerPoint,
            bool includeJitter);

        /// <summary>
        /// maxDiffMinutes is a double, so fractional values such as 0.5 are accepted.
        /// </summary>
        IComment GetComment(DateTime date, double maxDiffMinutes);
        IHostEvents GetHostEvents(int hostID);

        void ReResolveDnsName(int hostID);
        void RenameHost(int hostID, string newName);
        event Action<string> UINotice;
        /// <summary>
        /// Takes its focus range as long values, unlike the DateTime ranges used elsewhere in this
        /// interface.
        /// </summary>
        string GetCsvString(bool wideFormat, string dateFormat,
            long focusDateStart, long focusDateEnd);
    }
}
