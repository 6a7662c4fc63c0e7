namespace Seldevel.Model
{
    using System.Net;
    using Remoting;

    [Contract(1)]
    public interface IHost
    {
        [Member(1)]
        int HostID { get; set; }

        [Member(2)]
        string HostName { get; set; }

        [Member(3)]
        string AliasName { get; set; }

        [Member(4)]
        IPAddress IPAddress { get; set; }

        string PreferredName { get; }
        string FullDisplayName { get; }
        bool IsEmpty();
    }
}
