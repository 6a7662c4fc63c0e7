// The hub link of the engine: keeps a SentinelClient and a MagnetoClient in step with the config URLs
// in CloudServerSettings, forwards a Magneto's session commands, runs the commands and discovery
// requests a Sentinel receives, and uploads each Sentinel session's new records.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.SessionSyncState;
using Seldevel.Settings;

namespace Seldevel.Controller
{
	public class MagHubService
	{
		readonly SettingStorage settings;
		readonly Dictionary<string, AspectTable> discoveries;
		readonly Func<PaneEditor> createScanner;
		readonly Func<NewSessionRequestMessage, long, DirectorySet> createSession;
		readonly ConcurrentDictionary<long, DirectorySet> sentinelSessions = new ConcurrentDictionary<long, DirectorySet>();
		readonly ConcurrentDictionary<long, SentinelSessionSyncState> uploaded = new ConcurrentDictionary<long, SentinelSessionSyncState>();
		readonly Timer uploadTimer;

		/// <param name="discoveries">the engine's running discovery requests, by request GUID</param>
		/// <param name="createScanner">makes the device scanner a discovery request runs</param>
		/// <param name="createSession">makes and starts the sentinel collector of a new session, by its hub session ID</param>
		internal MagHubService(SettingStorage settings, Dictionary<string, AspectTable> discoveries, Func<PaneEditor> createScanner, Func<NewSessionRequestMessage, long, DirectorySet> createSession)
		{
			this.settings = settings;
			this.discoveries = discoveries;
			this.createScanner = createScanner;
			this.createSession = createSession;
			uploadTimer = new Timer(_ => UploadAll(), null, 1000, 1000);
		}

		public SentinelClient SentinelClient { get; private set; }
		public MagnetoClient MagnetoClient { get; private set; }

		public event DeploymentDesigner SentinelLndDeviceDataReceived;

		/// <summary>Starts, restarts (when the URL changed or forceUpdate) or stops each client as the settings say.</summary>
		public void UpdateMagHubClients(bool forceUpdate)
		{
			var cloud = settings.GetServerSettings().CloudServerSettings;
			SentinelClient = Update(SentinelClient, cloud.IsSentinelClient ? cloud.SentinelConfigProtocolUrl : null, forceUpdate, u => WireSentinel(new SentinelClient(u)));
			MagnetoClient = Update(MagnetoClient, cloud.IsMagnetoClient ? cloud.MagnetoConfigProtocolUrl : null, forceUpdate, u => WireMagneto(new MagnetoClient(u)));
		}

		static T Update<T>(T client, string configUrl, bool force, Func<MagHubConfigUrl, T> create) where T : MagHubConnection
		{
			MagHubConfigUrl url = null;
			if (configUrl != null && !MagHubConfigUrl.TryParse(configUrl, out url))
				url = null;
			if (client != null && !force && url != null && (client.Url.Host, client.Url.Port, client.Url.UniqueID) == (url.Host, url.Port, url.UniqueID) && client.ConnectionState != MagHubClientConnectionState.Disconnected)
				return client;
			client?.Dispose();
			if (url == null)
				return null;
			client = create(url);
			// A failed connection leaves the client Disconnected with its LastConnectionErrorMessage.
			client.ConnectAsync().ContinueWith(t => t.Exception);
			return client;
		}

		SentinelClient WireSentinel(SentinelClient client)
		{
			client.On<StartMessage>(m => OnSession(m)?.Start());
			client.On<PauseMessage>(m => OnSession(m)?.Pause());
			client.On<CloseMessage>(m => OnSession(m)?.Close(false));
			client.On<SetSettingsMessage>(m => OnSession(m)?.SetConfiguration(m.ConfigID));
			client.On<TraceIntervalMessage>(m => OnSession(m)?.SetTraceInterval(TimeSpan.FromMilliseconds(m.Interval)));
			client.On<NewSessionRequestMessage>(m => client.PostOutboundMessage(new NewSessionCreatedMessage { MagnetoUniqueID = m.MagnetoUniqueID, RequestGuid = m.RequestGuid, SessionID = createSession(m, sentinelSessions.Keys.DefaultIfEmpty().Max() + 1).OrderXmlFile }));
			client.On<LndRequestMessage>(m => OnDiscoveryRequest(client, m));
			client.On<LndStopMessage>(m => EndDiscovery(m.RequestGuid));
			return client;
		}

		MagnetoClient WireMagneto(MagnetoClient client)
		{
			client.On<LndDataMessage>(m =>
			{
				foreach (var d in m.LndDevices ?? new LndDeviceData[0])
					SentinelLndDeviceDataReceived?.Invoke(new SentinelLndDeviceDataArgs { SentinelID = m.SentinelID, IP = d.IP, Hostname = d.Hostname, MacAddress = d.MacAddress, MacVendorInfo = d.MacVendorInfo, ResponseLatency = d.ResponseLatency, Descriptions = d.Descriptions, DiscoveryProtocols = d.DiscoveryProtocols });
			});
			return client;
		}

		DirectorySet OnSession(IMagnetoMessageForSession m) => sentinelSessions.TryGetValue(m.SessionID, out var s) ? s : null;

		/// <summary>
		/// A new request starts a scan and is accepted; a repeated one (the Magneto's heartbeat)
		/// restarts the scan's inactivity timeout. A timed-out scan is disposed and forgotten.
		/// </summary>
		void OnDiscoveryRequest(SentinelClient client, LndRequestMessage m)
		{
			lock (discoveries)
			{
				if (discoveries.TryGetValue(m.RequestGuid, out var running))
					running.UnregisterServer();
				else
				{
					var scan = new AspectTable(m, client, createScanner());
					scan.HideDevice += () => EndDiscovery(m.RequestGuid);
					discoveries[m.RequestGuid] = scan;
				}
			}
			client.PostOutboundMessage(new LndRequestAcceptedMessage { MagnetoUniqueID = m.MagnetoUniqueID, RequestGuid = m.RequestGuid });
		}

		void EndDiscovery(string requestGuid)
		{
			AspectTable scan;
			lock (discoveries)
				if (discoveries.TryGetValue(requestGuid, out scan))
					discoveries.Remove(requestGuid);
			scan?.Dispose();
		}

		/// <summary>Tells the sentinel to end the discovery request.</summary>
		public void StopDiscovery(long sentinelID, string requestGuid)
		{
			MagnetoClient?.PostOutboundMessage(new LndStopMessage { SentinelID = sentinelID, RequestGuid = requestGuid });
		}

		/// <summary>Commands from a Magneto's collector go to its sentinel through the hub.</summary>
		public void SetupCollectorAsMagneto(DirectorySet collector)
		{
			collector.AllocateFile().Subscribe(m => MagnetoClient?.PostOutboundMessage(m));
		}

		/// <summary>The sentinel session takes commands under its hub session ID and is uploaded from now on.</summary>
		public void SetupCollectorAsSentinel(DirectorySet collector)
		{
			var id = collector.OrderXmlFile;
			sentinelSessions[id] = collector;
			collector.QuoteNode += closed => { sentinelSessions.TryRemove(id, out _); uploaded.TryRemove(id, out _); };
		}

		/// <summary>Nothing in the code marks a session as being started, so there is nothing to remove.</summary>
		public void RemoveSessionIDBeingStarted(string targetDescription) { }

		/// <summary>Sends every sentinel session's records added since its last upload, as one batch per session.</summary>
		void UploadAll()
		{
			var client = SentinelClient;
			if (client?.ConnectionState != MagHubClientConnectionState.Connected)
				return;
			foreach (var pair in sentinelSessions)
				try { Upload(client, pair.Key, pair.Value); }
				catch (Exception) { } // the records are sent again on the next tick
		}


		void Upload(SentinelClient client, long sessionID, DirectorySet s)
		{
			var last = uploaded.GetOrAdd(sessionID, _ => new SentinelSessionSyncState());
			var now = s.UpdateServer();
			var batch = new BatchUpdateMessage
			{
				SentinelID = client.SentinelID,
				SessionID = sessionID,
				Hosts = s.Hosts.GetHostsAfterUpdateNumber(last.LastHostUpdateID).Select(h => h.HideDevice()).ToArray(),
				Routes = s.ReduceStub(last.LastRouteID, now.LastRouteID).Select(r => r.HideDevice()).ToArray(),
				SampleSets = s.DeleteWindow(last.LastSampleSetID, now.LastSampleSetID).Select(x => x.HideDevice()).ToArray(),
				Comments = s.PrintPartition(last.LastCommentUpdateID).Select(c => c.HideDevice()).ToArray(),
			};
			if (batch.Hosts.Length + batch.Routes.Length + batch.SampleSets.Length + batch.Comments.Length == 0)
				return;
			client.PostOutboundMessage(batch);
			uploaded[sessionID] = now;
		}

		/// <summary>Asks the hub to admit this licence as a Magneto; the hub answers with the Magneto's config URL.</summary>
		public async Task<bool> EnableMagnetoFromLicense(string licenseKeyCode, string collectorId, string productKey)
		{
			MagHubConnection link = (MagHubConnection)MagnetoClient ?? SentinelClient;
			if (link == null)
				return false;
			var configUrl = await link.Call<string>("EnableMagneto", licenseKeyCode, collectorId, productKey);
			if (configUrl == null)
				return false;
			settings.UseMagHubConfigUrl(configUrl);
			UpdateMagHubClients(true);
			return true;
		}

		/// <summary>"" when the URL is a link of that mode and its hub answers, else the reason.</summary>
		public static async Task<string> TestConfiguration(string configUrl, MagHubConfigMode mode)
		{
			if (!MagHubConfigUrl.TryParse(configUrl, out var url) || url.Mode != mode)
				return "Not a " + mode + " configuration URL.";
			using (var client = new MagnetoClient(url))
			{
				try { await client.ConnectAsync(); }
				catch (Exception e) { return e.Message; }
			}
			return "";
		}
	}
}
