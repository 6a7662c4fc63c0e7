// Client end of the hub link: one TCP connection to the hub named by a config URL, carrying one JSON
// object per line, {"T": message type name, "B": message}. The hub routes by the SentinelID and
// MagnetoUniqueID fields of the message.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;
using Newtonsoft.Json.Linq;

namespace MagHubClient
{
	public enum MagHubClientConnectionState { Disconnected, Connecting, Connected }

	public abstract class MagHubConnection : IDisposable
	{
		readonly MagHubConfigUrl url;
		readonly object writeLock = new object();
		readonly ConcurrentDictionary<string, Action<JToken>> handlers = new ConcurrentDictionary<string, Action<JToken>>();
		readonly ConcurrentDictionary<object, Func<string, JToken, bool>> waiters = new ConcurrentDictionary<object, Func<string, JToken, bool>>();
		TcpClient tcp;
		StreamWriter writer;

		protected MagHubConnection(MagHubConfigUrl url) { this.url = url; }

		public MagHubConfigUrl Url => url;
		public MagHubClientConnectionState ConnectionState { get; private set; }
		public string LastConnectionErrorMessage { get; private set; }

		/// <summary>Connects and says hello; the hub answers with this client's hub ID.</summary>
		public async Task ConnectAsync()
		{
			ConnectionState = MagHubClientConnectionState.Connecting;
			try
			{
				tcp = new TcpClient();
				await tcp.ConnectAsync(url.Host, url.Port);
				var stream = tcp.GetStream();
				writer = new StreamWriter(stream) { AutoFlush = true };
				var reader = new StreamReader(stream);
				Send("Hello", new { Mode = url.Mode.ToString(), url.UniqueID });
				var welcome = JObject.Parse(await reader.ReadLineAsync() ?? throw new IOException("The hub closed the link."));
				OnWelcome((long)welcome["B"]["ID"]);
				ConnectionState = MagHubClientConnectionState.Connected;
				_ = Task.Run(() => ReadLoop(reader));
			}
			catch (Exception e)
			{
				LastConnectionErrorMessage = e.Message;
				Dispose();
				throw;
			}
		}

		protected abstract void OnWelcome(long id);

		/// <summary>Registers the handler for one inbound message type.</summary>
		public void On<T>(Action<T> handler) => handlers[typeof(T).Name] = b => handler(b.ToObject<T>());

		public void PostOutboundMessage(object message) => Send(message.GetType().Name, message);

		/// <summary>Sends the message and completes when an inbound T matches, or throws when the token ends.</summary>
		public async Task<T> SendMessageWithExpectedResponse<T>(CancellationToken ct, object message, Func<T, bool> match)
		{
			var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			var key = new object();
			waiters[key] = (type, body) =>
			{
				if (type != typeof(T).Name) return false;
				var reply = body.ToObject<T>();
				return match(reply) && done.TrySetResult(reply);
			};
			try
			{
				using (ct.Register(() => done.TrySetCanceled()))
				{
					PostOutboundMessage(message);
					return await done.Task;
				}
			}
			finally { waiters.TryRemove(key, out _); }
		}

		/// <summary>Makes a call the hub answers; throws with the hub's error text, or after ten seconds.</summary>
		public async Task<T> Call<T>(string name, params object[] args)
		{
			var id = Guid.NewGuid().ToString();
			using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
			{
				var reply = await SendMessageWithExpectedResponse<HubCallReply>(cts.Token, new HubCall { ID = id, Name = name, Args = args }, r => r.ID == id);
				if (reply.Error != null)
					throw new Exception(reply.Error);
				return reply.Result == null ? default(T) : reply.Result.ToObject<T>();
			}
		}

		void Send(string type, object body)
		{
			var line = new JObject { ["T"] = type, ["B"] = JToken.FromObject(body) }.ToString(Newtonsoft.Json.Formatting.None);
			lock (writeLock)
			{
				if (writer == null) throw new InvalidOperationException("The hub link is not connected.");
				writer.WriteLine(line);
			}
		}

		async Task ReadLoop(StreamReader reader)
		{
			try
			{
				string line;
				while ((line = await reader.ReadLineAsync()) != null)
				{
					var envelope = JObject.Parse(line);
					var type = (string)envelope["T"];
					var body = envelope["B"];
					foreach (var waiter in waiters)
						if (waiter.Value(type, body)) waiters.TryRemove(waiter.Key, out _);
					if (handlers.TryGetValue(type, out var handler))
						try { handler(body); } catch (Exception) { } // a command that fails does not end the link
				}
			}
			catch (Exception e) { LastConnectionErrorMessage = e.Message; }
			Dispose();
		}

		public void Dispose()
		{
			lock (writeLock) writer = null;
			tcp?.Dispose();
			ConnectionState = MagHubClientConnectionState.Disconnected;
		}
	}

	public class SentinelClient : MagHubConnection
	{
		public SentinelClient(MagHubConfigUrl url) : base(url) { }
		public long SentinelID { get; private set; }
		public string SentinelUniqueID => Url.UniqueID;
		protected override void OnWelcome(long id) => SentinelID = id;
	}

	/// <summary>The Magneto end: sends session commands and discovery requests, and makes the hub's account calls.</summary>
	public class MagnetoClient : MagHubConnection
	{
		public MagnetoClient(MagHubConfigUrl url) : base(url) { }
		public string MagnetoUniqueID => Url.UniqueID;
		protected override void OnWelcome(long id) { }

		public async Task<IEnumerable<SentinelInfo>> GetClusterSentinels() => await Call<SentinelInfo[]>("GetSentinels");
		public Task<SentinelInfo> CreateSentinel(string name) => Call<SentinelInfo>("CreateSentinel", name);
		public Task DeleteSentinel(string sentinelUniqueID) => Call<object>("DeleteSentinel", sentinelUniqueID);

		/// <summary>The sentinel's session count, the count of those this Magneto commands, and its info.</summary>
		public async Task<(int, int, SentinelInfo)> GetSentinelInfo(long sentinelID)
		{
			var r = await Call<JObject>("GetSentinelInfo", sentinelID);
			return ((int)r["AllSessions"], (int)r["AssociatedSessions"], r["Info"].ToObject<SentinelInfo>());
		}

		public Task<string> GetSentinelConfigLink(string sentinelUniqueID) => Call<string>("GetSentinelConfigLink", sentinelUniqueID);
		public Task<string> GetAutoSentinelConfigLink() => Call<string>("GetAutoSentinelConfigLink");
		/// <summary>Has the hub send the link by e-mail; returns the hub's status text.</summary>
		public Task<string> SendSentinelMagicLink(string sentinelUniqueID, string destinationEmail) => Call<string>("SendSentinelMagicLink", sentinelUniqueID, destinationEmail);
		public Task<string> SendSentinelAutoConfigLink(string destinationEmail) => Call<string>("SendSentinelAutoConfigLink", destinationEmail);
	}

	/// <summary>A call the hub answers itself, matched to its HubCallReply by ID.</summary>
	public class HubCall
	{
		public string ID { get; set; }
		public string Name { get; set; }
		public object[] Args { get; set; }
	}

	/// <summary>The result of a HubCall, or the hub's error text.</summary>
	public class HubCallReply
	{
		public string ID { get; set; }
		public JToken Result { get; set; }
		public string Error { get; set; }
	}
}
