using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Makaretu.Dns;

namespace Tests.Discovery
{
    /// <summary>
    /// The test assembly's entry point, which DiscoveryTests runs inside a test network namespace
    /// (the scanner probes every interface it sees, so it must see only test veths).
    /// "scan &lt;protocols&gt; &lt;seconds&gt;" runs the discovery engine, then cancels it and prints each device
    /// found (PackageDictionary.ToString) and "stopped &lt;ms&gt;"; "mdns &lt;name&gt; &lt;address&gt;" answers
    /// mDNS as an _ipp._tcp service until its input closes.
    /// </summary>
    public static class DiscoveryRunner
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "mdns")
            {
                using (var discovery = new ServiceDiscovery())
                {
                    discovery.Advertise(new ServiceProfile(args[1], "_ipp._tcp", 631, new[] { IPAddress.Parse(args[2]) }));
                    Console.WriteLine("ready");
                    Console.In.ReadToEnd();
                }
                return 0;
            }
            if (args.Length != 3 || args[0] != "scan") return 2;
            var engine = new ServerToken(() => new IcmpEchoContext(), () => new ProcArpTable(), () => AspectSet.Instance);
            engine.abr = e => Console.Error.WriteLine(e);
            engine.JoinBookmark();
            await engine.HideDevice;
            var devices = new Symbol();
            var found = new List<PackageDictionary>();
            devices.HideDevice += change => { lock (found) if (!found.Contains(change.Item)) found.Add(change.Item); };
            var stop = new CancellationTokenSource();
            string[] protocols = args[1].Split(',');
            var scans = new List<Task> { engine.LoadPackage(devices, stop.Token) };
            if (protocols.Contains("subnet")) scans.Add(engine.HideProcess(devices, stop.Token));
            if (protocols.Contains("mdns")) scans.Add(engine.OrderXmlFile(devices, stop.Token));
            if (protocols.Contains("ssdp")) scans.Add(engine.ExtractEditor(devices, stop.Token));
            if (protocols.Contains("arp")) scans.Add(engine.UnregisterServer(devices, stop.Token));
            await Task.Delay(TimeSpan.FromSeconds(double.Parse(args[2])));
            var clock = Stopwatch.StartNew();
            stop.Cancel();
            await Task.WhenAll(scans.Select(s => s.ContinueWith(t => t.Exception)));
            clock.Stop();
            lock (found) foreach (var device in found) Console.WriteLine(device);
            Console.WriteLine("stopped " + clock.ElapsedMilliseconds);
            return 0;
        }
    }
}
