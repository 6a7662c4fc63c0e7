namespace Seldevel.NetworkDiscovery
{
    /// <summary>
    /// Discovery protocol names and descriptions. A device keeps the names of the protocols that
    /// found it and they are compared as text, so the names must stay stable and distinct.
    /// </summary>
    public static class StringConstants
    {
        public const string PROTO_SUBNET_SCAN_NAME = "Subnet Scan";
        public const string PROTO_SUBNET_SCAN_DESC = "Pings every address of the subnet";
        public const string PROTO_MDNS_NAME = "mDNS";
        public const string PROTO_MDNS_DESC = "Multicast DNS";
        public const string PROTO_SSDP_NAME = "SSDP";
        public const string PROTO_SSDP_DESC = "Simple Service Discovery Protocol";
        public const string PROTO_ARP_NAME = "ARP";
        public const string PROTO_ARP_DESC = "Address Resolution Protocol";
    }

    /// <summary>
    /// The columns of the discovered-device table.
    /// </summary>
    public enum DeviceInfoColumnType
    {
        IP,
        Hostname,
        MacAddr,
        MacVender,
        PingLatency,
        Protocols,
        Descriptions
    }
}
