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

        /// <summary>
        /// Runs the program, writing its input from the script: each text as it comes, each number
        /// as a pause of that many seconds.
        /// </summary>
        static string Run(string file, string args, params object[] script)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true });
            foreach (var step in script)
            {
                if (step is int seconds) Thread.Sleep(seconds * 1000);
                else process.StandardInput.Write(step);
                process.StandardInput.Flush();
            }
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
        static string Start(string ns, Type program = null)
        {
            string tests = Path.ChangeExtension(typeof(DiscoveryRunner).Assembly.Location, null);
            return $"netns exec {ns} {Dotnet} exec --runtimeconfig {tests}.runtimeconfig.json --depsfile {tests}.deps.json {(program ?? typeof(Daemon.Engine)).Assembly.Location}";
        }

        /// <summary>
        /// The events of the given name that the start printed, by the address in their device
        /// (the last state of each).
        /// </summary>
        static Dictionary<string, JToken> Devices(List<JObject> lines, string name, Func<JToken, JToken> device)
        {
            var devices = new Dictionary<string, JToken>();
            foreach (var e in lines.Where(l => (string)l["event"] == name))
                devices[(string)device(e["args"][0])["IP"]] = device(e["args"][0]);
            return devices;
        }

        static List<JObject> Lines(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();

        /// <summary>
        /// Runs the start's scanner for the given seconds in the test network, lists the active
        /// devices, stops the scanner and lists them again; returns the start's answers and the
        /// devices it printed.
        /// </summary>
        static (JToken[] answers, Dictionary<string, JToken> devices) Scan(int seconds, bool hostAnswers = true, string hostCommand = null, bool gateway = true) => InTestNetwork(scanner =>
        {
            var lines = Lines(Run("ip", Start(scanner), "discovery StartDeviceScanner []\n", seconds, "discovery QueryActiveDevices []\ndiscovery StopDeviceScanner []\ndiscovery QueryActiveDevices []\nquit\n"));
            return (lines.Where(l => l["event"] == null).Select(l => l["result"]).ToArray(), Devices(lines, "discovery.UnregisterServer", d => d["Item"]));
        }, hostAnswers, hostCommand, gateway);

        /// <summary>
        /// Builds the test network (the host gets an address only when hostAnswers, the scanner a
        /// default route only when gateway) and runs the body with the scanner's namespace;
        /// hostCommand runs the runner in the host namespace meanwhile.
        /// </summary>
        static T InTestNetwork<T>(Func<string, T> body, bool hostAnswers = true, string hostCommand = null, bool gateway = true)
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
                return body(scanner);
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
        public void DeviceAnsweringMdnsIsListedWithItsName()
        {
            // The host answers for two service types: the names of both are found.
            var devices = Scan(6, hostCommand: "mdns TestPrinter " + Host + " TestWeb").devices;
            AssertFound(devices, "mDNS", "TestPrinter");
            AssertFound(devices, "mDNS", "TestWeb");
        }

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

        /// <summary>
        /// Two starts in the scanner's namespace, a Sentinel and a Magneto, linked by the hub
        /// stand-in on its loopback: the Magneto's discovery request reaches the Sentinel, which
        /// scans the test network, and the device batches come back to the Magneto.
        /// </summary>
        [Fact]
        public void MagnetoDiscoveryRequestReachesTheSentinelThroughTheHub() => InTestNetwork(scanner =>
        {
            Run("ip", $"-n {scanner} link set lo up");
            using var hub = Process.Start(new ProcessStartInfo("ip", Start(scanner, typeof(HubStandIn.Hub)) + " 7313") { RedirectStandardOutput = true });
            Assert.StartsWith("hub stand-in on", hub.StandardOutput.ReadLine());
            using var sentinel = Process.Start(new ProcessStartInfo("ip", Start(scanner)) { RedirectStandardInput = true, RedirectStandardOutput = true });
            try
            {
                sentinel.StandardInput.WriteLine("engine UseMagHubConfigUrl [\"maghub://127.0.0.1:7313/sentinel/s-1\", false]");
                sentinel.StandardInput.Flush();
                var lines = Lines(Run("ip", Start(scanner), "engine UseMagHubConfigUrl [\"maghub://127.0.0.1:7313/magneto/m-1\", false]\n", 3,
                    "engine GetSentinels []\nengine StartLndOnSentinel [1, \"g1\", true, true, true, true]\n", 6, "engine StopLndOnSentinel [1, \"g1\"]\nquit\n"));
                Assert.Contains(lines, l => l["result"] is JArray sentinels && sentinels.Any(x => (string)x["UniqueID"] == "s-1" && (bool)x["IsOnline"]));
                var device = Devices(lines, "engine.SentinelLndDeviceDataReceived", d => d)[Host];
                Assert.Equal(("00-00-0C-14-00-02", "printer-one", 1L), ((string)device["MacAddress"], (string)device["Hostname"], (long)device["SentinelID"]));
            }
            finally
            {
                sentinel.Kill();
                hub.Kill(true);
            }
            return 0;
        });

        [Fact]
        public void InterfaceWithoutIPv4GatewayIsNotScanned()
        {
            Assert.Empty(Scan(3, gateway: false).devices);
        }
    }
}
