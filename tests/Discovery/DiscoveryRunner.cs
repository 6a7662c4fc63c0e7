using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
    /// mDNS as an _ipp._tcp service, "ssdp &lt;name&gt; &lt;address&gt;" answers SSDP searches with a
    /// device description of that friendly name, until its input closes.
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
            if (args.Length == 3 && args[0] == "ssdp")
            {
                var address = IPAddress.Parse(args[2]);
                var http = new TcpListener(address, 8080);
                http.Start();
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 1900));
                udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), address);
                byte[] reply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=60\r\nLOCATION: http://{address}:8080/device.xml\r\nSERVER: Test/1.0 UPnP/1.0\r\nST: upnp:rootdevice\r\nUSN: uuid:test::upnp:rootdevice\r\n\r\n");
                string xml = $"<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><friendlyName>{args[1]}</friendlyName></device></root>";
                byte[] page = Encoding.UTF8.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: {Encoding.UTF8.GetByteCount(xml)}\r\nConnection: close\r\n\r\n{xml}");
                _ = Task.Run(async () => { while (true) { var search = await udp.ReceiveAsync(); if (Encoding.ASCII.GetString(search.Buffer).StartsWith("M-SEARCH")) await udp.SendAsync(reply, reply.Length, search.RemoteEndPoint); } });
                _ = Task.Run(async () => { while (true) using (var client = await http.AcceptTcpClientAsync()) { var stream = client.GetStream(); await stream.ReadAsync(new byte[4096]); await stream.WriteAsync(page); } });
                Console.WriteLine("ready");
                Console.In.ReadToEnd();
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
