using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.Discovery
{
    /// <summary>
    /// Device discovery on a test network only: a scanner namespace joined by a veth pair to a
    /// test host namespace (10.214.0.1 and .2 in a /28), both made and removed here; the scan runs
    /// inside the scanner namespace (DiscoveryRunner). Needs root and iproute2. The scanner's own
    /// loopback stays down, so only the test host can answer.
    /// </summary>
    public class DiscoveryTests
    {
        const string Host = "10.214.0.2";

        static string Run(string file, string args, string input = null)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true });
            if (input != null) process.StandardInput.Write(input);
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
        /// Builds the test network (the host gets an address only when hostAnswers, the scanner a
        /// default route only when gateway), runs the scan with the given protocols for the given
        /// seconds and returns the runner's lines; hostCommand runs the runner in the host
        /// namespace meanwhile.
        /// </summary>
        static string[] Scan(string protocols, int seconds, bool hostAnswers = true, string hostCommand = null, bool gateway = true)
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
                return Run("ip", Runner(scanner, $"scan {protocols} {seconds}")).Split('\n', StringSplitOptions.RemoveEmptyEntries);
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

        static string[] Device(string[] lines, string ip) => lines.Select(l => l.Split('\t')).SingleOrDefault(f => f.Length == 7 && f[0] == ip);

        [Fact]
        public void SubnetScanListsTheTestHostWithNameAndMacVendor()
        {
            var device = Device(Scan("subnet,arp", 5), Host);
            Assert.NotNull(device);
            Assert.Equal("00-00-0C-14-00-02", device[2]);
            Assert.Contains("Cisco", device[3]);
            Assert.Equal("printer-one", device[4]);
            Assert.Contains("Subnet Scan", device[1]);
        }

        [Fact]
        public void DeviceAnsweringMdnsIsListedWithItsName()
        {
            var device = Device(Scan("mdns", 6, hostCommand: "mdns TestPrinter " + Host), Host);
            Assert.NotNull(device);
            Assert.Equal("mDNS", device[1]);
            Assert.Equal("TestPrinter", device[6]);
        }

        [Fact]
        public void DeviceAnsweringSsdpIsListedWithItsName()
        {
            var device = Device(Scan("ssdp", 7, hostCommand: "ssdp MediaBox " + Host), Host);
            Assert.NotNull(device);
            Assert.Equal("SSDP", device[1]);
            Assert.Equal("MediaBox", device[6]);
        }

        [Fact]
        public void SubnetWithoutHostsGivesEmptyListAndTheScanStops()
        {
            var lines = Scan("subnet,arp,mdns,ssdp", 3, hostAnswers: false);
            Assert.Single(lines);
            Assert.StartsWith("stopped ", lines[0]);
            Assert.True(int.Parse(lines[0].Substring(8)) < 3000, lines[0]);
        }

        [Fact]
        public void InterfaceWithoutIPv4GatewayIsNotScanned()
        {
            Assert.Null(Device(Scan("subnet", 3, gateway: false), Host));
        }
    }
}
