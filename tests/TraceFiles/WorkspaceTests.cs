using System;
using System.IO;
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
    }
}
