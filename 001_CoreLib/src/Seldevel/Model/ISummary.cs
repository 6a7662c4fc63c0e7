namespace Seldevel.Model
{
    using System;
    using System.Threading.Tasks;
    using CoreLib;

    /// <summary>
    /// A live summary served by the engine.
    /// </summary>
    public interface ISummary : ISummaryDetails, IDisposable
    {
        void AddHost(string collectorID, int hostID);
        void RemoveHost(string collectorID, int hostID);
        void RemoveAllHostsFromSession(string sessionID);
        Task SetConfigIDAsync(string configID);
        bool AnyRequireEntireDataAggregation();

        event PcitureFactory TraceHopEvent;
        event XmlFileList TargetHostChanged;
        event NodeSite SummaryRenamed;
        event FunctionStack SummaryChanged;
        event AssemblyType HostNameResolved;
        event BitmapDesigner CollectorConfigurationChanged;
        event ConfigSerializer CollectorStatusChanged;
    }
}
