using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Discovery
{
    /// <summary>
    /// Device discovery on a test network only: a scanner namespace joined by a veth pair to a
    /// test host namespace (10.214.0.1 and .2 in a /28), both made and removed here; the start's
    /// discovery service runs inside the scanner namespace, the test host's mDNS or SSDP answers
    /// (DiscoveryRunner) in the other. Needs root and iproute2. The scanner's own loopback stays
    /// down, so only the test host can answer.
    /// </summary>
    public class DiscoveryTests
    {
        const string Host = "10.214.0.2";

        static string Run(string file, string args, string input = null, string later = null, int seconds = 0)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true });
            if (input != null) process.StandardInput.Write(input);
            process.StandardInput.Flush();
            Thread.Sleep(seconds * 1000);
            if (later != null) process.StandardInput.Write(later);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(60000)) process.Kill();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, file + " " + args + ": " + errors.Result);
            return output.Result;
        }

        static string Dotnet => Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";

        static string Runner(string ns, string args) => $"netns exec {ns} {Dotnet} exec {typeof(DiscoveryRunner).Assembly.Location} {args}";

        /// <summary>
        /// The start (003_Daemon, with the test assembly's dependencies) in the namespace.
        /// </summary>
        static string Start(string ns)
        {
            string tests = Path.ChangeExtension(typeof(DiscoveryRunner).Assembly.Location, null);
            return $"netns exec {ns} {Dotnet} exec --runtimeconfig {tests}.runtimeconfig.json --depsfile {tests}.deps.json {typeof(Daemon.Engine).Assembly.Location}";
        }

        /// <summary>
        /// Builds the test network (the host gets an address only when hostAnswers, the scanner a
        /// default route only when gateway), runs the start's scanner for the given seconds, lists
        /// the active devices, stops the scanner and lists them again; returns the start's answers
        /// and the devices it printed (the last state of each, by address). hostCommand runs the
        /// runner in the host namespace meanwhile.
        /// </summary>
        static (JToken[] answers, Dictionary<string, JToken> devices) Scan(int seconds, bool hostAnswers = true, string hostCommand = null, bool gateway = true)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 6), scanner = "disc-scan-" + id, host = "disc-host-" + id;
            Process hostProcess = null;
            try
            {
                Run("ip", "netns add " + scanner);
                Run("ip", "netns add " + host);
                Run("ip", $"link add dv{id}a netns {scanner} type veth peer name dv{id}b netns {host}");
                Run("ip", $"-n {scanner} addr add 10.214.0.1/28 dev dv{id}a");
                if (hostAnswers) Run("ip", $"-n {host} addr add {Host}/28 dev dv{id}b");
                Run("ip", $"-n {host} link set dv{id}b address 00:00:0c:14:00:02");
                Run("ip", $"-n {scanner} link set dv{id}a up");
                Run("ip", $"-n {host} link set dv{id}b up");
                if (gateway) Run("ip", $"-n {scanner} route add default via {Host}");
                if (hostAnswers) Run("ip", $"-n {host} route add default via 10.214.0.1");
                // ip netns exec puts these over /etc/hosts and /etc/resolv.conf for the scanner.
                Directory.CreateDirectory("/etc/netns/" + scanner);
                File.WriteAllText($"/etc/netns/{scanner}/hosts", $"{Host} printer-one\n");
                File.WriteAllText($"/etc/netns/{scanner}/resolv.conf", "nameserver 127.0.0.1\n");
                if (hostCommand != null)
                {
                    hostProcess = Process.Start(new ProcessStartInfo("ip", Runner(host, hostCommand)) { RedirectStandardOutput = true, RedirectStandardInput = true });
                    Assert.Equal("ready", hostProcess.StandardOutput.ReadLine());
                }
                var lines = Run("ip", Start(scanner), "discovery StartDeviceScanner []\n", "discovery QueryActiveDevices []\ndiscovery StopDeviceScanner []\ndiscovery QueryActiveDevices []\nquit\n", seconds)
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
                var devices = new Dictionary<string, JToken>();
                foreach (var e in lines.Where(l => (string)l["event"] == "discovery.UnregisterServer"))
                    devices[(string)e["args"][0]["Item"]["IP"]] = e["args"][0]["Item"];
                return (lines.Where(l => l["event"] == null).Select(l => l["result"]).ToArray(), devices);
            }
            finally
            {
                if (hostProcess != null)
                {
                    hostProcess.StandardInput.Close();
                    if (!hostProcess.WaitForExit(5000)) hostProcess.Kill();
                }
                Process.Start("ip", "netns del " + scanner).WaitForExit();
                Process.Start("ip", "netns del " + host).WaitForExit();
                if (Directory.Exists("/etc/netns/" + scanner)) Directory.Delete("/etc/netns/" + scanner, true);
            }
        }

        static void AssertFound(Dictionary<string, JToken> devices, string protocol, string name)
        {
            Assert.True(devices.ContainsKey(Host), string.Join(",", devices.Keys));
            Assert.Contains(protocol, devices[Host]["HideProcess"].Select(p => (string)p));
            Assert.Contains(name, devices[Host]["OrderStub"].Select(p => (string)p));
        }

        [Fact]
        public void SubnetScanListsTheTestHostWithNameAndMacVendor()
        {
            var (answers, devices) = Scan(5);
            Assert.Equal(new[] { Host }, answers[1].Select(a => (string)a));
            Assert.Equal("00-00-0C-14-00-02", (string)devices[Host]["MacAddressString"]);
            Assert.Contains("Cisco", (string)devices[Host]["UnregisterServer"]);
            Assert.Equal("printer-one", (string)devices[Host]["SearchStore"]);
            Assert.Contains("Subnet Scan", devices[Host]["HideProcess"].Select(p => (string)p));
        }

        [Fact]
        public void DeviceAnsweringMdnsIsListedWithItsName() => AssertFound(Scan(6, hostCommand: "mdns TestPrinter " + Host).devices, "mDNS", "TestPrinter");

        [Fact]
        public void DeviceAnsweringSsdpIsListedWithItsName() => AssertFound(Scan(7, hostCommand: "ssdp MediaBox " + Host).devices, "SSDP", "MediaBox");

        [Fact]
        public void SubnetWithoutHostsGivesEmptyListAndTheScanStops()
        {
            var (answers, devices) = Scan(3, hostAnswers: false);
            Assert.Empty(devices);
            Assert.Empty(answers[1]);
            // Stopped, the scanner has no list any more.
            Assert.Equal(JTokenType.Null, answers[3].Type);
        }

        [Fact]
        public void InterfaceWithoutIPv4GatewayIsNotScanned()
        {
            Assert.Empty(Scan(3, gateway: false).devices);
        }
    }
}
