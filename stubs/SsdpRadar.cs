// Stand-in for the SsdpRadar library: SSDP (UPnP) device search. Sends M-SEARCH requests to
// 239.255.255.250:1900 from each IPv4 interface, reads the replies and posts one SsdpDevice per
// responding address, with the friendly name from the description at its LOCATION when that loads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Xml.Linq;

namespace SsdpRadar
{
	public class SsdpDeviceInfo
	{
		public string FriendlyName { get; set; }
	}

	public class SsdpDevice
	{
		public IPAddress RemoteEndPoint { get; set; }
		/// <summary>The SERVER header of the reply.</summary>
		public string Server { get; set; }
		/// <summary>The device description, or null when it could not be read.</summary>
		public SsdpDeviceInfo Info { get; set; }
	}

	public static class FinderService
	{
		private static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
		private static readonly byte[] Search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: ssdp:all\r\n\r\n");
		private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

		/// <summary>
		/// Searches for searchTimeSec seconds, sending a request every timeBetweenBroadcasts; after
		/// each reply it keeps listening for at least subscribeWhenBroadcastReceivedForMs. The block
		/// completes when the pass ends, fails or is cancelled.
		/// </summary>
		public static BufferBlock<SsdpDevice> StreamDevices(int searchTimeSec, TimeSpan timeBetweenBroadcasts, TimeSpan subscribeWhenBroadcastReceivedForMs, CancellationToken cancelationToken)
		{
			var devices = new BufferBlock<SsdpDevice>();
			Find(devices, TimeSpan.FromSeconds(searchTimeSec), timeBetweenBroadcasts, subscribeWhenBroadcastReceivedForMs, cancelationToken).ContinueWith(t => devices.Complete(), TaskScheduler.Default);
			return devices;
		}

		private static async Task Find(BufferBlock<SsdpDevice> devices, TimeSpan searchTime, TimeSpan interval, TimeSpan replyWindow, CancellationToken ct)
		{
			var clients = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus != OperationalStatus.Down && n.SupportsMulticast)
				.SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
				.Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
				.Select(a => {
					var client = new UdpClient(new IPEndPoint(a, 0));
					client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, a.GetAddressBytes());
					return client;
				}).ToList();
			using var listening = CancellationTokenSource.CreateLinkedTokenSource(ct);
			listening.CancelAfter(searchTime);
			var clock = Stopwatch.StartNew();
			var end = searchTime;
			var seen = new ConcurrentDictionary<IPAddress, Task>();
			try
			{
				async Task Receive(UdpClient client)
				{
					try
					{
						while (true)
						{
							var reply = await client.ReceiveAsync(listening.Token);
							lock (seen)
							{
								if (clock.Elapsed + replyWindow > end) end = clock.Elapsed + replyWindow;
								listening.CancelAfter(end - clock.Elapsed);
							}
							_ = seen.GetOrAdd(reply.RemoteEndPoint.Address, address => Post(devices, address, Encoding.ASCII.GetString(reply.Buffer)));
						}
					}
					catch (OperationCanceledException) { }
				}
				async Task Broadcast()
				{
					try
					{
						while (clock.Elapsed < searchTime)
						{
							foreach (var client in clients) await client.SendAsync(Search, Search.Length, Group);
							await Task.Delay(interval, listening.Token);
						}
					}
					catch (OperationCanceledException) { }
				}
				await Task.WhenAll(clients.Select(Receive).Append(Broadcast()));
				await Task.WhenAll(seen.Values);
			}
			finally
			{
				clients.ForEach(c => c.Dispose());
			}
		}

		/// <summary>Reads the reply's headers, loads the device description and posts the device.</summary>
		private static async Task Post(BufferBlock<SsdpDevice> devices, IPAddress address, string reply)
		{
			var headers = reply.Split("\r\n").Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
				.GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
			var device = new SsdpDevice { RemoteEndPoint = address, Server = headers.GetValueOrDefault("SERVER") };
			try
			{
				var description = XDocument.Parse(await Http.GetStringAsync(headers["LOCATION"]));
				device.Info = new SsdpDeviceInfo { FriendlyName = description.Descendants().FirstOrDefault(e => e.Name.LocalName == "friendlyName")?.Value };
			}
			catch (Exception) { }
			devices.Post(device);
		}
	}
}
