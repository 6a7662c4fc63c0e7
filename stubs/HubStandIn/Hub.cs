// A plain stand-in for the hub: a server on 127.0.0.1 that relays the JSON-line messages of the
// clients connected to it. Each client says hello with its mode and unique ID; a sentinel gets a
// numeric ID. A message carrying a SentinelID goes to that sentinel; one carrying a MagnetoUniqueID
// goes to that magneto; any other message from a sentinel (an upload) goes to every magneto. The hub
// itself answers the account calls (sentinel list, create, delete, info, config links, Magneto
// admission); it keeps no accounts on disk, sends no e-mail and checks no licence: the licence gate
// is in the program.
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
		readonly ConcurrentDictionary<string, string> names = new ConcurrentDictionary<string, string>();
		// (sentinel ID, session ID) seen in uploads and commands -> the Magneto that commanded it
		readonly ConcurrentDictionary<(long, long), string> commanded = new ConcurrentDictionary<(long, long), string>();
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
			if (type == "HubCall")
				Answer(from, body);
			else if (from.Mode == "Magneto" && body["SentinelID"] != null)
			{
				if (body["SessionID"] != null)
					commanded[((long)body["SentinelID"], (long)body["SessionID"])] = from.UniqueID;
				Relay(envelope, c => c.Mode == "Sentinel" && c.ID == (long)body["SentinelID"]);
			}
			else if (from.Mode == "Sentinel" && body["MagnetoUniqueID"] != null)
				Relay(envelope, c => c.Mode == "Magneto" && c.UniqueID == (string)body["MagnetoUniqueID"]);
			else if (from.Mode == "Sentinel")
			{
				if (body["SessionID"] != null)
					commanded.TryAdd((from.ID, (long)body["SessionID"]), null);
				Relay(envelope, c => c.Mode == "Magneto");
			}
		}

		/// <summary>The account calls: the sentinels, config links, Magneto admission. E-mail is not sent.</summary>
		void Answer(Client from, JObject call)
		{
			var args = (JArray)call["Args"];
			JToken result = null;
			string error = null;
			switch ((string)call["Name"])
			{
				case "GetSentinels": result = new JArray(sentinelIds.Keys.Select(Info)); break;
				case "CreateSentinel":
					var uniqueId = Guid.NewGuid().ToString("N");
					sentinelIds[uniqueId] = Interlocked.Increment(ref lastId);
					names[uniqueId] = (string)args[0];
					result = Info(uniqueId);
					break;
				case "DeleteSentinel": sentinelIds.TryRemove((string)args[0], out _); break;
				case "GetSentinelInfo":
					var id = (long)args[0];
					var unique = sentinelIds.FirstOrDefault(s => s.Value == id).Key;
					if (unique == null) { error = "No sentinel " + id; break; }
					var sessions = commanded.Where(c => c.Key.Item1 == id).ToList();
					result = new JObject { ["AllSessions"] = sessions.Count, ["AssociatedSessions"] = sessions.Count(c => c.Value == from.UniqueID), ["Info"] = Info(unique) };
					break;
				case "GetSentinelConfigLink": result = Link("sentinel", (string)args[0]); break;
				case "GetAutoSentinelConfigLink": result = Link("sentinel", Guid.NewGuid().ToString("N")); break;
				case "SendSentinelMagicLink": case "SendSentinelAutoConfigLink": result = ""; break;
				case "EnableMagneto": result = Link("magneto", (string)args[1]); break;
				default: error = "Unknown call " + call["Name"]; break;
			}
			Send(from, "HubCallReply", new JObject { ["ID"] = call["ID"], ["Result"] = result, ["Error"] = error });
		}

		JObject Info(string uniqueId) => new JObject { ["ID"] = sentinelIds.TryGetValue(uniqueId, out var id) ? id : 0, ["Name"] = names.TryGetValue(uniqueId, out var name) ? name : uniqueId, ["UniqueID"] = uniqueId, ["IsOnline"] = clients.Keys.Any(c => c.Mode == "Sentinel" && c.UniqueID == uniqueId) };

		string Link(string mode, string uniqueId) => $"maghub://127.0.0.1:{Port}/{mode}/{Uri.EscapeDataString(uniqueId)}";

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
