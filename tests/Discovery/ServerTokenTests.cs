using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Xunit;

namespace Tests.Discovery
{
    /// <summary>
    /// Rules of the ARP pass of the discovery engine, on an ARP table given by the test (no
    /// network is touched).
    /// </summary>
    public class ServerTokenTests
    {
        class ArpTable : Icon
        {
            public List<PluginLoader> Entries = new List<PluginLoader>();
            public IList<PluginLoader> HideDevice() { lock (this) return Entries.ToList(); }
        }

        static PluginLoader Entry(string ip, string mac) => new PluginLoader(IPAddress.Parse(ip), PhysicalAddress.Parse(mac));

        [Fact]
        public async Task ArpPassSkipsTheFixedLoopbackEntriesAndTheLatestMacWins()
        {
            var table = new ArpTable();
            table.Entries.AddRange(new[] { Entry("127.0.0.69", "00-00-0C-00-00-01"), Entry("127.0.0.70", "00-00-0C-00-00-02"), Entry("10.214.0.5", "00-00-0C-00-00-05") });
            var engine = new ServerToken(null, () => table, null);
            engine.LoadMacAddressMatcher();
            await engine.HideDevice;
            var devices = new Symbol();
            var changes = new List<DriveLayout>();
            devices.DeviceFound += change => { lock (changes) changes.Add(change); };
            var stop = new CancellationTokenSource();
            var scan = engine.ScanArpTable(devices, stop.Token);
            for (int i = 0; i < 50 && !changes.Any(); i++) await Task.Delay(100);
            lock (table) table.Entries[2] = Entry("10.214.0.5", "00-00-0C-00-00-06");
            for (int i = 0; i < 50 && changes.Count < 2; i++) await Task.Delay(100);
            stop.Cancel();
            await scan;

            Assert.Equal(new[] { "10.214.0.5" }, devices.Addresses());
            Assert.Equal(new[] { GroupSettings.currentData, GroupSettings.keywordsInitialized }, changes.Select(c => c.Type));
            Assert.Equal("00-00-0C-00-00-06", changes[1].Item.MacAddressString);
            Assert.Contains("Cisco", changes[1].Item.UnregisterServer);
        }
    }
}
