/*
 * Describes an object that holds session, hub-session, sentinel, hub-sentinel and magneto
 * identifiers, along with its collector, persistence and dynamic-DNS modes. Most operations take a
 * DatabaseManager and a Hosts value, and they read or write OutlineSerializer and ImageInfo
 * records either by cycle number or over a time range. The persistence mode and the dynamic-DNS
 * mode are both read-only, and each sits beside a single method that takes a value of that mode's
 * type.
 */
namespace CoreLib
{
    using Seldevel.Controller;
    using Seldevel.Persistence;
    using System;
    using Seldevel.Model;

    public interface ToolboxQueue
    {
        event ComponentInvoker HideDevice;

        int DbID { get; }

        string SessionID { get; set; }
        long HubSessionID { get; set; }
        string SentinelID { get; set; }
        long HubSentinelID { get; set; }
        string MagnetoID { get; set; }
        CollectorMode CollectorMode { get; set; }
        SessionPersistenceMode PersistenceMode { get; }

        event Action JoinBookmark;
        event System.Action<OutlineSerializer> EnableEditor;

        /// <summary>
        /// This is the only member here that takes a SessionPersistenceMode, because
        /// PersistenceMode itself has no setter.
        /// </summary>
        void ReduceGroup(SessionPersistenceMode mode);
        bool HideProcess(DatabaseManager persistence, Hosts target);
        DynamicDnsMode DynamicDnsMode { get; }
        void AddStub(DynamicDnsMode newMode);
        int AdHocLoadCycles { get; }
        string OriginalTarget { get; set; }
        void ExtractMethod(DatabaseManager persistence, Hosts target, ProgressInfo progress);
        void OrderXmlFile();

        void PrintIcon(ImageInfo image, DatabaseManager persistence, Hosts start);

        void ReplaceDisk(OutlineSerializer instance, DatabaseManager persistence, Hosts start,
            long startDate);

        void NavigateTreeNode(OutlineSerializer instance, DatabaseManager persistence, Hosts start);

        /// <summary>
        /// This overload is bounded by long start and end values and a row limit, and it returns a
        /// plain array.
        /// </summary>
        OutlineSerializer[] SearchStore(DatabaseManager persistence, Hosts start, long startDate,
            long endDate, int rowLimit);

        /// <summary>
        /// This overload is bounded by DateTime values and has no row limit, and it returns an
        /// ArraySegment over the results.
        /// </summary>
        ArraySegment<OutlineSerializer> SearchStore(DatabaseManager persistence, Hosts start,
            DateTime startTime, DateTime endTime);

        /// <summary>
        /// Gives back a start time and an end time through out parameters instead of a return
        /// value.
        /// </summary>
        void CopyPage(DatabaseManager persistence, Hosts start, out DateTime startTime, out DateTime endTime);

        ImageInfo DeployConfig(DatabaseManager persistence, Hosts start, long cycle);

        System.Collections.Generic.List<ImageInfo> OrderStub(DatabaseManager persistence, Hosts start, int cycles);

        void QuoteNode(DatabaseManager persistence, Hosts start, DateTime startTime, DateTime endTime,
            int rowLimit, int skipRows);

        void ViewConfig(Hosts target);

        ImageInfo ShowConfig(DatabaseManager persistence, Hosts start, DateTime granularStart);

        void ConnectOutline(DatabaseManager persistence, Hosts start, DateTime startTime, DateTime endTime);

        void ReduceFunction(BuilderOptions strategy);
        void UpdateAction(int cycleInterval);

        void CheckDirectory();

        void ExtractEditor();

        bool UnregisterServer { get; }
        void RebuildDockingPane(ActionTable pt);
    }
}
