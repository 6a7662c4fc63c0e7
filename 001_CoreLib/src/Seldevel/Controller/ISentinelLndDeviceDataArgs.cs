namespace Seldevel.Controller
{
    using Remoting;

    [Contract(1)]
    public interface ISentinelLndDeviceDataArgs
    {
        [Member(1)]
        long SentinelID { get; set; }

        [Member(2)]
        string IP { get; set; }

        [Member(3)]
        string MacVendorInfo { get; set; }

        [Member(4)]
        string MacAddress { get; set; }

        [Member(5)]
        float ResponseLatency { get; set; }

        [Member(6)]
        string[] DiscoveryProtocols { get; set; }

        [Member(7)]
        string[] Descriptions { get; set; }

        [Member(8)]
        string Hostname { get; set; }
    }
}
