using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using CoreLib;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Seldevel.Controller;
using Seldevel.Persistence;
using Seldevel.ViewModel;
using Xunit;

namespace Tests.TraceFiles
{
    public class WorkspaceTests
    {
        /// <summary>
        /// The engine as the export sees it: one collector, whose trace file is three bytes.
        /// </summary>
        public class OneCollectorServer : DispatchProxy
        {
            protected override object Invoke(MethodInfo method, object[] args)
            {
                switch (method.Name)
                {
                    case "GetCollectorSessionData":
                        return new ICollectorSessionData[] { new CollectorSessionData { CollectorID = "c1", SessionID = "s1" } };
                    case "SavePP2":
                        Assert.Equal("c1", args[0]);
                        return Task.FromResult(new byte[] { 1, 2, 3 });
                    default:
                        throw new NotSupportedException(method.Name);
                }
            }
        }

        [Fact]
        public async Task ExportsTheStateAndOneTraceFilePerSession()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var squad = new Squad { Guid = Guid.NewGuid(), Description = "squad" };
            try
            {
                await ToolbarDesigner.HideDevice(DispatchProxy.Create<IPingServer, OneCollectorServer>(), squad, new JObject { ["view"] = "s1" }, path, null);
                using (var zip = new ZipFile(path))
                {
                    var state = WorkspaceState.FromJson(zip.JoinBookmark(Strings.GetString("StormOutputHeader")));
                    Assert.Equal(squad.Guid.ToString(), state.SquadGuid);
                    Assert.Equal("squad", state.SquadDescription);
                    Assert.Equal("s1", (string)state.AddinSettings["view"]);
                    Assert.Equal(new byte[] { 1, 2, 3 }, zip.HideDevice(string.Format(Strings.GetString("StormOutputDataFileName"), "s1")));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
        /// <summary>
        /// The engine as the legacy import sees it: it records the calls and hands out one collector.
        /// </summary>
        public class RecordingServer : DispatchProxy
        {
            public readonly List<string> Calls = new List<string>();
            public ICollector Collector;

            protected override object Invoke(MethodInfo method, object[] args)
            {
                Calls.Add(method.Name + " " + string.Join(" ", args ?? new object[0]));
                switch (method.Name)
                {
                    case "CreateNewTrace": return "c1";
                    case "GetCollectorByID": return Collector;
                    case "SetPersistenceMode": return Task.CompletedTask;
                    case "Start": return CollectorStatus.Running;
                    default: return null;
                }
            }
        }

        [Fact]
        public async Task ImportsALegacyWorkspaceAsNewTracesAndStartsTheRunningOnes()
        {
            var server = DispatchProxy.Create<IPingServer, RecordingServer>();
            var calls = ((RecordingServer)(object)server).Calls;
            ((RecordingServer)(object)server).Collector = DispatchProxy.Create<ICollector, RecordingServer>();
            var workspace = new TemplateInvoker
            {
                Targets = new List<XmlFileTree> { new XmlFileTree { IP = "10.0.0.2", Dns = "target", TargetName = "Target", UniqueID = "u1" } },
                Summaries = new List<BitmapInvoker>()
            };
            var import = new AddinInfo(null, workspace, server, false);
            string finished = null;
            import.BatchFinished += m => finished = m;

            var result = await import.ImportTask.Value;

            Assert.Null(result.ImportTargetResults.Single().Exception);
            Assert.Contains("DeleteSession u1", calls);
            Assert.Contains(calls, c => c.StartsWith("CreateNewTrace " + string.Format(Strings.GetString("CollectorServerTargetName"), "10.0.0.2", "Target") + " 10.0.0.2 target ") && c.Contains(" u1 False"));
            var collectorCalls = ((RecordingServer)(object)result.ImportTargetResults.Single().Collector).Calls;
            Assert.Equal(new[] { "SetPersistenceMode PersistLocally", "Start " }, collectorCalls);
            Assert.Equal(Strings.GetString("ImportFinished"), finished);
        }
    }
}
