// A plain stand-in for the hub: a server on 127.0.0.1 that relays the JSON-line messages of the
// clients connected to it. Each client says hello with its mode and unique ID; a sentinel gets a
// numeric ID. A message carrying a SentinelID goes to that sentinel; one carrying a MagnetoUniqueID
// goes to that magneto; any other message from a sentinel (an upload) goes to every magneto. The hub
// itself answers the list of sentinels and the Magneto admission (it keeps no accounts and checks
// no licence: the licence gate is in the program).
// Run: dotnet run --project stubs/HubStandIn [port]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace HubStandIn
{
	public class Hub
	{
		class Client { public string Mode, UniqueID; public long ID; public StreamWriter Writer; }

		readonly TcpListener listener;
		readonly ConcurrentDictionary<Client, byte> clients = new ConcurrentDictionary<Client, byte>();
		readonly ConcurrentDictionary<string, long> sentinelIds = new ConcurrentDictionary<string, long>();
		long lastId;

		public Hub(int port = 0)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			_ = Task.Run(AcceptLoop);
		}

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		public static void Main(string[] args)
		{
			var hub = new Hub(args.Length > 0 ? int.Parse(args[0]) : 0);
			Console.WriteLine($"hub stand-in on 127.0.0.1:{hub.Port}");
			Thread.Sleep(Timeout.Infinite);
		}

		async Task AcceptLoop()
		{
			while (true)
			{
				var tcp = await listener.AcceptTcpClientAsync();
				_ = Task.Run(() => Serve(tcp));
			}
		}

		async Task Serve(TcpClient tcp)
		{
			var client = new Client();
			try
			{
				using (tcp)
				{
					var reader = new StreamReader(tcp.GetStream());
					client.Writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
					var hello = (JObject)JObject.Parse(await reader.ReadLineAsync())["B"];
					client.Mode = (string)hello["Mode"];
					client.UniqueID = (string)hello["UniqueID"];
					if (client.Mode == "Sentinel")
						client.ID = sentinelIds.GetOrAdd(client.UniqueID, _ => Interlocked.Increment(ref lastId));
					clients[client] = 0;
					Send(client, "Welcome", new JObject { ["ID"] = client.ID });
					string line;
					while ((line = await reader.ReadLineAsync()) != null)
						Route(client, JObject.Parse(line));
				}
			}
			catch (IOException) { }
			finally { clients.TryRemove(client, out _); }
		}

		void Route(Client from, JObject envelope)
		{
			var type = (string)envelope["T"];
			var body = (JObject)envelope["B"];
			Console.WriteLine($"{from.Mode} {from.UniqueID}: {type}");
			if (type == "SentinelsRequest")
				Send(from, "SentinelsReply", new JObject { ["Sentinels"] = new JArray(sentinelIds.Select(s => new JObject { ["ID"] = s.Value, ["Name"] = s.Key, ["UniqueID"] = s.Key, ["IsOnline"] = clients.Keys.Any(c => c.ID == s.Value) })) });
			else if (type == "EnableMagnetoRequest")
				Send(from, "EnableMagnetoReply", new JObject { ["ConfigUrl"] = $"maghub://127.0.0.1:{Port}/magneto/{Uri.EscapeDataString((string)body["CollectorID"])}" });
			else if (from.Mode == "Magneto" && body["SentinelID"] != null)
				Relay(envelope, c => c.Mode == "Sentinel" && c.ID == (long)body["SentinelID"]);
			else if (from.Mode == "Sentinel" && body["MagnetoUniqueID"] != null)
				Relay(envelope, c => c.Mode == "Magneto" && c.UniqueID == (string)body["MagnetoUniqueID"]);
			else if (from.Mode == "Sentinel")
				Relay(envelope, c => c.Mode == "Magneto");
		}

		void Relay(JObject envelope, Func<Client, bool> to)
		{
			foreach (var c in clients.Keys.Where(to))
				Send(c, (string)envelope["T"], envelope["B"]);
		}

		static void Send(Client to, string type, JToken body)
		{
			var line = new JObject { ["T"] = type, ["B"] = body }.ToString(Newtonsoft.Json.Formatting.None);
			lock (to.Writer)
				try { to.Writer.WriteLine(line); } catch (IOException) { }
		}
	}
}
