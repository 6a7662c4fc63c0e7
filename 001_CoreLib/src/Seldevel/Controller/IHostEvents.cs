/*
 * Per-host event source with a contract ID and a host ID plus trace-hop and host-name events;
 * ICollector.GetHostEvents returns it.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface IHostEvents
    {
        [Member(1)]
        string ContractID { get; set; }

        [Member(2)]
        int HostID { get; set; }

        event CoreLib.PcitureFactory TraceHop;
        event CoreLib.AssemblyType HostNameChanged;
    }
}
