/*
 * Pairs an IP address with a physical address; both are set once in the constructor and exposed
 * read-only.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace CoreLib
{
    public class PluginLoader
    {
        private readonly IPAddress ipAddress;
        private readonly PhysicalAddress macAddress;

        public IPAddress IP => ipAddress;

        public PhysicalAddress MacAddress => macAddress;

        public PluginLoader(IPAddress ipAddress, PhysicalAddress macAddress)
        {
            this.ipAddress = ipAddress;
            this.macAddress = macAddress;
        }
    }
}
