/*
 * Holds the services of one server connection and builds the target and summary column definitions
 * from the ping server's host stat definitions. Create sets the license service before loading
 * from the ping server, because building the column definitions reads the current license's
 * EffectiveMode. A transport disconnect is passed on as ForcefullyDisconnected.
 */
namespace Seldevel.Controller
{
	using System;
	using System.Threading.Tasks;
	using CoreLib;
	using Remoting;
	using ScreenService;

	public class ServerConnection
	{
		public IPingServer PingServer { get; private set; }
		public Seldevel.Licensing.ILicenseService LicenseService { get; private set; }
		public Seldevel.Alerts.IAlertSystem AlertSystem { get; private set; }
		public IClientTransport Transport { get; private set; }
		public IScreenService ScreenService { get; private set; }

		public AssemblySettings TargetColumnDefs;
		public AssemblySettings SummaryColumnDefs;

		public event Action ForcefullyDisconnected;
		public StoreSite AllStatDefs { get; private set; }

		public Seldevel.Licensing.ILicense License
		{
			get { return LicenseService.GetCurrent(); }
		}

		/// <summary>
		/// When pingServer is null, AllStatDefs stays null and both column definition fields are
		/// left unset.
		/// </summary>
		public static async Task<ServerConnection> Create(IClientTransport transport, IPingServer pingServer, Seldevel.Licensing.ILicenseService licenseService, Seldevel.Alerts.IAlertSystem alertSystem, IScreenService screenService)
		{
			var result = new ServerConnection(transport);
			result.LicenseService = licenseService;
			await result.SetPingServer(pingServer).ConfigureAwait(false);
			result.AlertSystem = alertSystem;
			result.Transport = transport;
			result.ScreenService = screenService;
			return result;
		}

		private ServerConnection(IClientTransport transport)
		{
			if (transport != null)
			{
				transport.ConnectionChangedEvent += Transport_ConnectionChangedEvent;
			}
		}

		private async Task SetPingServer(IPingServer pingServer)
		{
			PingServer = pingServer;
			AllStatDefs = null;
			if (PingServer != null)
			{
				var statDefs = await PingServer.GetAllHostStatDefs().ConfigureAwait(false);
				var magnetoEnabled = await PingServer.IsMagnetoEnabledAsync();
				AllStatDefs = new StoreSite(statDefs);
				TargetColumnDefs = ReferenceSite.JoinBookmark(TextFileOptions.Comments, License.EffectiveMode, null);
				TargetColumnDefs.StatDefs = AllStatDefs;
				SummaryColumnDefs = ReferenceSite.JoinBookmark(TextFileOptions.LogID, License.EffectiveMode, null);
				SummaryColumnDefs.StatDefs = AllStatDefs;
				// Each later HideDevice rebuilds both column definition sets using the license
				// current at that moment. This handler is added every time SetPingServer runs with
				// a non-null server.
				ReferenceSite.HideDevice += () =>
				{
					ResetColumnDefs();
				};
			}
		}

		private void Transport_ConnectionChangedEvent(IClientTransport transport, ConnectionState state)
		{
			// Only a Disconnected state is passed on; other states are ignored, and nothing is
			// raised when there are no subscribers.
			if (ConnectionState.Disconnected == state)
			{
				if (ForcefullyDisconnected != null)
				{
					ForcefullyDisconnected();
				}
			}
		}

		/// <summary>
		/// Same construction as in SetPingServer, reusing the stat definitions already loaded
		/// rather than querying the server again.
		/// </summary>
		private void ResetColumnDefs()
		{
			TargetColumnDefs = ReferenceSite.JoinBookmark(TextFileOptions.Comments, License.EffectiveMode, null);
			TargetColumnDefs.StatDefs = AllStatDefs;
			SummaryColumnDefs = ReferenceSite.JoinBookmark(TextFileOptions.LogID, License.EffectiveMode, null);
			SummaryColumnDefs.StatDefs = AllStatDefs;
		}
	}
}
