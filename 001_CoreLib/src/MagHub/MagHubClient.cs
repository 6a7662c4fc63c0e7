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

	public class MagnetoClient : MagHubConnection
	{
		public MagnetoClient(MagHubConfigUrl url) : base(url) { }
		public string MagnetoUniqueID => Url.UniqueID;
		protected override void OnWelcome(long id) { }

		public async Task<IEnumerable<SentinelInfo>> GetClusterSentinels()
		{
			using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
				return (await SendMessageWithExpectedResponse<SentinelsReply>(cts.Token, new SentinelsRequest(), r => true)).Sentinels;
		}
	}

	/// <summary>Asks the hub for the sentinels it knows; answered by a SentinelsReply.</summary>
	public class SentinelsRequest { }

	public class SentinelsReply
	{
		public SentinelInfo[] Sentinels { get; set; }
	}

	/// <summary>Asks the hub to admit a licence as a Magneto; answered by an EnableMagnetoReply.</summary>
	public class EnableMagnetoRequest
	{
		public string LicenseKeyCode { get; set; }
		public string CollectorID { get; set; }
		public string ProductKey { get; set; }
	}

	/// <summary>The Magneto config URL, or null when the hub refused the licence.</summary>
	public class EnableMagnetoReply
	{
		public string ConfigUrl { get; set; }
	}
}
