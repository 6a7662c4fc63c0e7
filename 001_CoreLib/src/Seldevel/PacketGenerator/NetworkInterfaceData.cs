/*
 * Captures a network interface's ID, name and unicast addresses once, at construction, together
 * with IPv4/IPv6 support flags and the first address of each family. Later changes to the
 * interface are not reflected. A private constructor builds the shared AutomaticNetworkInterface
 * entry, which has no interface or addresses.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Seldevel.PacketGenerator
{
    public class NetworkInterfaceData : CoreLib.StubAttribute
    {
        public NetworkInterfaceData(NetworkInterface nic)
        {
            NetworkInterface = nic;
            ID = nic.Id;
            DisplayName = nic.Name;
            IPAddresses = NetworkInterface.GetIPProperties().UnicastAddresses.ToArray();
            SupportsIPv6 = IPAddresses.Any(addr => addr.Address.AddressFamily == AddressFamily.InterNetworkV6);
            SupportsIPv4 = IPAddresses.Any(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork);
            // FirstOrDefault gives null when the interface has no address of that family.
            FirstIPv4Address = IPAddresses.Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork).Select(addr => addr.Address).FirstOrDefault();
            FirstIPv6Address = IPAddresses.Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetworkV6).Select(addr => addr.Address).FirstOrDefault();
        }
        /// <summary>
        /// Only DisplayName and ID are set here, so NetworkInterface, IPAddresses and both first
        /// addresses are null, and both support flags are false.
        /// </summary>
        private NetworkInterfaceData()
        {
            DisplayName = "Automatic";
            ID = "";
        }

        public static readonly NetworkInterfaceData AutomaticNetworkInterface = new NetworkInterfaceData();

        public NetworkInterface NetworkInterface { get; }
        public UnicastIPAddressInformation[] IPAddresses { get; }
        public bool SupportsIPv6 { get; }
        public bool SupportsIPv4 { get; }
        public IPAddress FirstIPv4Address { get; }
        public IPAddress FirstIPv6Address { get; }
        public string ID { get; }
        public string DisplayName { get; }
    }
}
