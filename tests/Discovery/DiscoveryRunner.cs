using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Tests.Discovery
{
    /// <summary>
    /// The test assembly's entry point, which DiscoveryTests runs inside the test host's network
    /// namespace: "mdns &lt;name&gt; &lt;address&gt; [&lt;name&gt;]" answers mDNS as an _ipp._tcp service
    /// (and as an _http._tcp one of the second name), "ssdp &lt;name&gt; &lt;address&gt;" answers SSDP
    /// searches with a device description of that friendly name, until its input closes.
    /// </summary>
    public static class DiscoveryRunner
    {
        public static async Task<int> Main(string[] args)
        {
            if ((args.Length == 3 || args.Length == 4) && args[0] == "mdns")
            {
                using (var discovery = new ServiceDiscovery())
                {
                    discovery.Advertise(new ServiceProfile(args[1], "_ipp._tcp", 631, new[] { IPAddress.Parse(args[2]) }));
                    // A fourth argument names a second service, of another type, on the same host.
                    if (args.Length == 4)
                        discovery.Advertise(new ServiceProfile(args[3], "_http._tcp", 80, new[] { IPAddress.Parse(args[2]) }));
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
            return 2;
        }
    }
}
