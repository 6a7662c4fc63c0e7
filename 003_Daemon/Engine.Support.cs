using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Newtonsoft.Json;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;

namespace Daemon
{
    public sealed partial class Engine
    {
        /// <summary>
        /// The exception log: each exception the engine reports (its ConnectOutline event) is
        /// queued into the log file; `exceptions CopyPage [-1]` lists them. Support bundles get
        /// the system information lines.
        /// </summary>
        SolutionSerializer ExceptionLog(ToolboxScope engine, string folder)
        {
            var log = new SolutionSerializer(Path.Combine(folder, "exceptions.json"), path => { });
            engine.ConnectOutline += ex => log.Add(new ExceptionBundle(ex));
            engine.SetExceptionBundleSystemStates = bundle => bundle.SystemStates = new SystemInformation().JoinBookmark();
            return log;
        }

        /// <summary>
        /// The support ticket (`support Send [...]`) and the share upload (`support Share [...]`): the report lines (collectors, database,
        /// licence, system information), the support bundle and the exception log's archive,
        /// posted by DockingPaneSettings. Its address is a hidden string that no setting
        /// replaces, so here the post stops there.
        /// </summary>
        public sealed class SupportTicket
        {
            readonly ToolboxScope engine;
            readonly ILicenseService license;
            readonly SolutionSerializer log;

            public SupportTicket(ToolboxScope engine, ILicenseService license, SolutionSerializer log) => (this.engine, this.license, this.log) = (engine, license, log);

            public async Task<string> Send(string packageType, string packageName, string receipt, string reply, string link)
            {
                var lines = new List<string> { await RegistryStack.EnableEditor(engine, CancellationToken.None), await RegistryStack.HideDevice(engine, CancellationToken.None) };
                lines.AddRange(await RegistryStack.JoinBookmark(license, CancellationToken.None));
                lines.AddRange(new SystemInformation().JoinBookmark());
                var archive = log.CreateArchive();
                var answer = await DockingPaneSettings.HideDevice(EmulatorSite.HideDevice, packageType, packageName, receipt, reply, link, lines.ToArray(), new[] {
                    new DockingPaneSettings.Store(Encoding.UTF8.GetBytes(engine.CreateSupportTicketExceptionBundle().ToJson(Formatting.Indented)), "bundle", "bundle.json"),
                    new DockingPaneSettings.Store(archive.ZipData, "logs", "logs.zip") }, CancellationToken.None);
                // The sent log is emptied only once the ticket went through.
                archive.HideDevice();
                return answer;
            }

            /// <summary>
            /// Shares a target's report over the period that ends at end, with the image file it
            /// shows, and returns the share's address (BookmarkLayout). The server's address is a
            /// hidden string; its only override is the licence server's, which stays off.
            /// </summary>
            public async Task<string> Share(string collectorID, DateTime end, TimeSpan period, string imagePath)
            {
                using (var image = File.OpenRead(imagePath))
                    return await new BookmarkLayout(license.GetCurrent(), Environment.MachineName).HideDevice(image, new TraceViews(engine, license).Target(collectorID, end, period));
            }
        }

        /// <summary>
        /// The system information of this machine. The report's labels are hidden strings, so
        /// which field shows under which label is this start's choice.
        /// </summary>
        sealed class SystemInformation : ViewSerializer
        {
            public SystemInformation()
            {
                EnableEditor(ref keywordsInitialized, () => RuntimeInformation.OSDescription);
                EnableEditor(ref currentData, () => RuntimeInformation.OSArchitecture.ToString());
                EnableEditor(ref logID, () => RuntimeInformation.FrameworkDescription);
                EnableEditor(ref queryHeader, () => Environment.ProcessorCount.ToString());
                EnableEditor(ref propStoreInitialized, () => EmulatorSite.HideDevice.ToString());
            }
        }
    }
}
