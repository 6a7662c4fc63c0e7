using System;
using System.Linq;
using System.Threading.Tasks;
using Daemon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Support
{
    /// <summary>
    /// The exception log and the support bundle, through the engine as 003_Daemon builds it.
    /// </summary>
    [Collection("ICMP")]
    public class SupportTests : IDisposable
    {
        readonly Daemon.Engine engine = new Daemon.Engine(line => { });

        public void Dispose() => engine.Dispose();

        async Task<JToken> Run(string command)
        {
            var answer = JObject.Parse(await Program.Call(engine, command));
            Assert.Null(answer["error"]);
            return answer["result"];
        }

        [Fact]
        public async Task AnExceptionInTheEngineIsLoggedAndListed()
        {
            await Run("engine ThrowTextException []");
            JToken listed = null;
            for (int i = 0; i < 50 && (listed = await Run("exceptions CopyPage [-1]")).Count() == 0; i++)
                await Task.Delay(100);
            var bundle = Assert.Single(listed);
            Assert.Equal(typeof(Exception).FullName, (string)bundle["ExceptionType"]);
            Assert.False(string.IsNullOrEmpty((string)bundle["StackTraceHash"]));
        }

        [Fact]
        public async Task ASupportBundleCarriesTheSystemInformation()
        {
            var bundle = await Run("engine CreateSupportTicketExceptionBundle []");
            Assert.Equal("Seldevel.ExceptionManagement.EmptySupportException", (string)bundle["ExceptionType"]);
            Assert.Contains(bundle["SystemStates"], line => ((string)line).Contains(System.Runtime.InteropServices.RuntimeInformation.OSDescription));
            // The thrown instance is bundled, so its stack trace is in the bundle.
            Assert.Contains("CreateSupportTicketExceptionBundle", (string)bundle["StackTrace"]);
        }
    }
}
