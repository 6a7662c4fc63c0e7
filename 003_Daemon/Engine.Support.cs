using System;
using System.IO;
using System.Runtime.InteropServices;
using CoreLib;
using Seldevel.ExceptionManagement;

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
