namespace Seldevel.Controller
{
    using System.Net;
    using Remoting;

    [Contract(1)]
    public interface ITargetHostChangedArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        int HostID { get; set; }

        [Member(3)]
        IPAddress IPAddress { get; set; }
    }
}
