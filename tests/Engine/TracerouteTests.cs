using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Engine
{
    /// <summary>
    /// The traceroute generator as the start registers it, with stubs/traceroute first on PATH, in
    /// a test network made and removed here: a (10.94.1.2), a router (10.94.1.1, 10.94.2.1) and b
    /// (10.94.2.2), which drops 10.94.3.0/24 (blackhole), so past the router that route is silent.
    /// The start runs in a. Needs root and iproute2.
    /// </summary>
    public class TracerouteTests
    {
        static void Ip(string args)
        {
            using var ip = Process.Start("ip", args);
            ip.WaitForExit();
            Assert.True(ip.ExitCode == 0, "ip " + args);
        }

        [Fact]
        public void TracesThroughTheTracerouteGeneratorGiveHopLatenciesAndASilentHopTimesOut()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 6), a = "t24a-" + id, r = "t24r-" + id, b = "t24b-" + id;
            try
            {
                foreach (var ns in new[] { a, r, b })
                    Ip("netns add " + ns);
                Ip($"link add t24{id}a netns {a} type veth peer name t24{id}r netns {r}");
                Ip($"link add t24{id}b netns {b} type veth peer name t24{id}s netns {r}");
                foreach (var (ns, dev, address) in new[] { (a, "a", "10.94.1.2"), (r, "r", "10.94.1.1"), (r, "s", "10.94.2.1"), (b, "b", "10.94.2.2") })
                {
                    Ip($"-n {ns} addr add {address}/24 dev t24{id}{dev}");
                    Ip($"-n {ns} link set t24{id}{dev} up");
                }
                Ip($"-n {a} link set lo up");
                Ip($"-n {a} route add default via 10.94.1.1");
                Ip($"-n {b} route add default via 10.94.2.1");
                Ip($"-n {r} route add 10.94.3.0/24 via 10.94.2.2");
                Ip($"-n {b} route add blackhole 10.94.3.0/24");
                Ip($"netns exec {r} sysctl -qw net.ipv4.ip_forward=1");

                // The start with the test assembly's dependencies, as tests/Discovery runs it.
                string tests = Path.ChangeExtension(typeof(TracerouteTests).Assembly.Location, null);
                string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
                var info = new ProcessStartInfo("ip", $"netns exec {a} {dotnet} exec --runtimeconfig {tests}.runtimeconfig.json --depsfile {tests}.deps.json {typeof(Daemon.Engine).Assembly.Location}") { RedirectStandardInput = true, RedirectStandardOutput = true };
                info.Environment["PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs")) + ":" + info.Environment["PATH"];
                using var start = Process.Start(info);
                start.StandardInput.WriteLine("settings SaveServerSettings [{\"Configurations\":[{\"ID\":\"tr\",\"Name\":\"traceroute\",\"Engine\":{\"PingTypeID\":\"Traceroute\",\"Timeout\":\"00:00:01\"}}]}]");
                foreach (var target in new[] { "127.0.0.1", "10.94.2.2", "10.94.3.1" })
                    start.StandardInput.WriteLine($"engine CreateNewTrace [\"{target}\", \"{target}\", null, \"tr\", \"00:00:02\", null, true]");
                start.StandardInput.Flush();
                Thread.Sleep(5000);
                start.StandardInput.WriteLine("quit");
                var lines = start.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
                var ids = lines.Where(l => l["event"] == null).Skip(1).Select(l => (string)l["result"]).ToArray();
                // The latency of each hop's samples of a trace (-1: the generator's timeout).
                Func<int, int, float[]> latencies = (trace, hop) => lines.Where(l => (string)l["event"] == "engine.ExtractMethod" && (string)l["args"][0]["CollectorID"] == ids[trace] && (int)l["args"][0]["HopNumber"] == hop).Select(l => (float)l["args"][0]["Latency"]).ToArray();

                Assert.Contains(latencies(0, 1), l => l >= 0);
                Assert.Contains(latencies(1, 1), l => l >= 0);
                Assert.Contains(latencies(1, 2), l => l >= 0);
                Assert.Contains(latencies(2, 1), l => l >= 0);
                Assert.Contains(-1f, latencies(2, 2));
            }
            finally
            {
                foreach (var ns in new[] { a, r, b })
                    Process.Start("ip", "netns del " + ns).WaitForExit();
            }
        }
    }
}
