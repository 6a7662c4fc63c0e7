/*
 * Writes a workspace archive to fileName. The first entry holds JSON built from the squad and
 * addin settings, then one entry of PP2 data per collector session, named from its session ID.
 * Cancellation is checked before the loop and before each session. A throw exits through using, so
 * the archive is disposed.
 */
using Seldevel.Controller;
using Seldevel.Persistence;
using Seldevel.Licensing;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.ViewModel;

namespace CoreLib
{
	public static class ToolbarDesigner
	{
		public static async Task HideDevice(IPingServer pingServer, ISquad Squad, JObject AddinSettings, string fileName, ILicense activeLicense, CancellationToken? cancellationToken = null)
		{
			using (var archive = ICSharpCode.SharpZipLib.Zip.ZipFile.Create(fileName))
			{
				ToolboxLoader.EnableEditor(archive, Strings.GetString("StormOutputHeader"), WorkspaceState.Create(Squad, AddinSettings).ToJson());

				// Write Collector Data
				var info = pingServer.GetCollectorSessionData();
				if (cancellationToken != null)
				{
					cancellationToken.Value.ThrowIfCancellationRequested();
				}

				foreach (var item in info)
				{
					if (cancellationToken != null)
					{
						cancellationToken.Value.ThrowIfCancellationRequested();
					}

					// Saves are awaited one at a time, in the order the sessions are returned.
					var data = await pingServer.SavePP2(item.CollectorID, default(DateTime), default(DateTime), -1, activeLicense);

					ToolboxLoader.EnableEditor(archive, string.Format(Strings.GetString("StormOutputDataFileName"), item.SessionID), data);
				}
			}
		}
	}
}
