using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CoreLib;
using MetaUI;
using Newtonsoft.Json.Linq;
using Seldevel.Alerts;
using Seldevel.Alerts.Actions;
using Seldevel.Alerts.Conditions;
using Seldevel.Settings.Server;
using Stubs;
using Xunit;

namespace Tests.Alerts
{
    /// <summary>
    /// The alert jobs through the alert service as the start (003_Daemon) builds it. The collector
    /// does not trace by itself: each test stores a sample and reports it the way the engine does
    /// (DirectorySet.DisposeLine), so the latencies and routes are the test's.
    /// </summary>
    public class AlertTests : IDisposable
    {
        readonly List<JObject> printed = new List<JObject>();
        readonly Daemon.Engine engine;
        readonly AlertSystem alerts;
        readonly ToolboxScope server;
        readonly string folder = Path.Combine(Path.GetTempPath(), "alerts-" + Guid.NewGuid().ToString("N"));
        DateTime clock = DateTime.UtcNow;

        public AlertTests()
        {
            engine = new Daemon.Engine(line => { lock (printed) printed.Add(JObject.Parse(line)); });
            alerts = (AlertSystem)engine.Find("alerts");
            server = (ToolboxScope)engine.Find("engine");
        }

        public void Dispose() => engine.Dispose();

        DirectorySet NewCollector() => server.PrintPartition(server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, null, null, TimeSpan.FromSeconds(1), null, false));

        static ActionTable Target(DirectorySet collector) => (ActionTable)collector.GetTargetHost();

        /// <summary>
        /// Stores a complete trace one second after the last, with the target last on the route
        /// (stored as the engine stores it), and reports the target's hop.
        /// </summary>
        void Sample(DirectorySet collector, float latency, params ActionTable[] hopsBefore)
        {
            var target = Target(collector);
            var route = hopsBefore.Concat(new[] { target }).ToArray();
            clock = clock.AddSeconds(1);
            lock (collector.Entities)
            {
                // The route is stored first, as the engine stores it (ReferenceScope).
                var trace = new OutlineSerializer(true, clock, TimeSpan.FromSeconds(1), collector.Entities.Routes.FindOrAddRoute(new ImageInfo(route), out _)) { IsComplete = true };
                trace.HostLatencies[(ushort)route.Length] = latency;
                collector.Entities.SampleSets.AddTrace(trace);
            }
            collector.DisposeLine(new MemoryHelper(collector.CollectorID, target.HostID, clock) { HopNumber = route.Length, TraceInterval = TimeSpan.FromSeconds(1), TraceComplete = true, Latency = latency });
        }

        /// <summary>
        /// A new alert of one condition and one action, bound to the collector's target.
        /// </summary>
        Alert NewAlert(DirectorySet collector, string conditionType, string actionType, Action<AlertCondition, AlertAction> configure, ConditionStateTrigger trigger = null)
        {
            var alert = alerts.CreateNewAlert(actionType, conditionType);
            alert.Name = "alert " + actionType;
            if (trigger != null)
                alert.Actions[0].StateTrigger = trigger;
            configure(alert.Condition, alert.Actions[0]);
            alerts.FinishAlert(alert, new object[] { new AlertTarget { SessionID = collector.SessionID, HostID = Target(collector).HostID } });
            return alert;
        }

        /// <summary>
        /// Fails once a sample of the last minute is over 100 ms.
        /// </summary>
        static void Over100(AlertCondition condition)
        {
            var latency = (LatencyOverTimeCondition)condition;
            latency.SecondsToExamine = 60;
            latency.OverMS = 100;
            latency.PercentOver = 1;
        }

        int Fired(Alert alert) => alerts.GetAlertLogEntries().Count(e => e.AlertID == alert.AlertID);

        LogToFile Log(AlertAction action, string name)
        {
            var log = (LogToFile)action;
            log.LogFile = Path.Combine(folder, name + "-{{AlertName}}.log");
            return log;
        }

        List<JToken> Events(string name)
        {
            lock (printed)
                return printed.Where(p => (string)p["event"] == name).Select(p => p["args"]).ToList();
        }

        [Fact]
        public void LatencyOverTimeWritesTheLogWhenSamplesCrossTheThreshold()
        {
            var collector = NewCollector();
            var alert = NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "LogToFile", (c, a) =>
            {
                Over100(c);
                Log(a, "latency");
            });
            string file = Path.Combine(folder, "latency-alert LogToFile.log");

            Sample(collector, 5);
            Sample(collector, 7);
            Assert.False(File.Exists(file));

            Sample(collector, 480.25f);
            Assert.Contains("480.25", File.ReadAllText(file));
            Assert.Equal(ConditionTriggeredState.FailChanged, alerts.GetAlertLogEntries().Single(e => e.AlertID == alert.AlertID).ConditionState);

            // A finish that fails on its targets leaves alerts made later in their own start state.
            var broken = alerts.CreateNewAlert("LogToFile", Constants.LatencyOverTimeConditionTypeId);
            Assert.Throws<InvalidCastException>(() => alerts.FinishAlert(broken, "no target list"));
            Assert.Equal(global::CoreLib.DockingPaneDesigner.keywordsInitialized, alerts.GetAlertByID(broken.AlertID).Condition.CurrentConditionState);
        }

        /// <summary>
        /// An alert saved as configs from the start, with its action's state trigger given by value,
        /// fires for the target it is bound to.
        /// </summary>
        [Fact]
        public void AnAlertSavedFromTheStartFiresOnItsTarget()
        {
            var collector = NewCollector();
            string file = Path.Combine(folder, "start.log");
            string saved = Daemon.Program.Call(engine, "alerts SaveAlertConfigs [[{\"AlertConfig\":{\"Name\":\"slow\"},\"ConditionConfig\":{\"ConditionType\":\"" + Constants.LatencyOverTimeConditionTypeId
                + "\",\"ConfigData\":{\"SecondsToExamine\":60,\"OverMS\":100,\"PercentOver\":1}},\"ActionConfigs\":[{\"ActionType\":\"LogToFile\",\"StateTrigger\":3,\"ConfigData\":{\"LogFile\":\"" + file + "\"}}]}]]").Result;
            Assert.Equal("{\"result\":null}", saved);
            Assert.Equal("{\"result\":null}", Daemon.Program.Call(engine, $"alerts AddHostToAlert [1, \"{collector.SessionID}\", {Target(collector).HostID}]").Result);

            Sample(collector, 5);
            Sample(collector, 480.25f);
            Assert.Contains("480.25", File.ReadAllText(file));
        }

        [Fact]
        public void SampleCountFiresOnlyWhenEnoughSamplesAreOver()
        {
            var collector = NewCollector();
            var alert = NewAlert(collector, Constants.LatencySamplesConditionTypeId, "LogToFile", (c, a) =>
            {
                var count = (LatencySampleCountCondition)c;
                count.SamplesToExamine = 3;
                count.SamplesOver = 2;
                count.OverMS = 100;
                Log(a, "count");
            });

            Sample(collector, 500);
            Sample(collector, 5);
            Sample(collector, 6);
            Assert.Equal(0, Fired(alert));
            Sample(collector, 500);
            Assert.Equal(0, Fired(alert));
            Sample(collector, 500);
            Assert.Equal(1, Fired(alert));
        }

        [Fact]
        public void RouteChangedFiresOnNewHopsOutsideTheMask()
        {
            var collector = NewCollector();
            var alert = NewAlert(collector, Constants.RouteChangedConditionTypeId, "LogToFile", (c, a) =>
            {
                ((RouteChangedCondition)c).RouteMask = "10.*";
                Log(a, "route");
            }, ConditionStateTrigger.EachTimeAlertConditionsFail);
            var inMask1 = new ActionTable(901, "inside1", IPAddress.Parse("10.1.2.3"));
            var inMask2 = new ActionTable(902, "inside2", IPAddress.Parse("10.1.2.4"));
            var outside1 = new ActionTable(903, "outside1", IPAddress.Parse("192.0.2.7"));
            var outside2 = new ActionTable(904, "outside2", IPAddress.Parse("192.0.2.8"));

            Sample(collector, 5, inMask1);
            Sample(collector, 5, inMask2);
            Assert.Equal(0, Fired(alert));
            // The first failing route only leaves the unset state; the next new route fires.
            Sample(collector, 5, outside1);
            Assert.Equal(0, Fired(alert));
            Sample(collector, 5, outside2);
            Assert.Equal(1, Fired(alert));
        }

        [Fact]
        public void RouteHasIPFiresOnRoutesThroughTheAddress()
        {
            var collector = NewCollector();
            var alert = NewAlert(collector, Constants.RouteHasIPConditionTypeId, "LogToFile", (c, a) =>
            {
                var has = (RouteHasIPCondition)c;
                has.UserEnteredIP = "192.0.2.7";
                has.AlertIPMask = "192.0.2.7";
                Log(a, "has");
            });

            // An address that does not parse leaves the mask to match.
            var unparsable = NewAlert(collector, Constants.RouteHasIPConditionTypeId, "LogToFile", (c, a) =>
            {
                var has = (RouteHasIPCondition)c;
                has.UserEnteredIP = "not an address";
                has.AlertIPMask = "192.0.2.7";
                Log(a, "unparsable");
            });

            Sample(collector, 5, new ActionTable(902, "other", IPAddress.Parse("192.0.2.9")));
            Assert.Equal(0, Fired(alert));
            Assert.Equal(0, Fired(unparsable));
            Sample(collector, 5, new ActionTable(901, "watched", IPAddress.Parse("192.0.2.7")));
            Assert.Equal(1, Fired(alert));
            Assert.Equal(1, Fired(unparsable));
        }

        [Fact]
        public void EmailActionDeliversTheRenderedTemplateToTheSmtpServer()
        {
            // A send that fails after its alert was stopped mid-send leaves the queue sending.
            var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            SaveEmailSettings(((IPEndPoint)silent.LocalEndpoint).Port);
            var stopped = NewCollector();
            var stoppedAlert = NewAlert(stopped, Constants.LatencyOverTimeConditionTypeId, "_sys_plugin_send_email", (c, a) => { Over100(c); ((SendEmail)a).SendEmailTo = "ops@example.org"; });
            Sample(stopped, 5);
            Sample(stopped, 500);
            var sending = silent.AcceptTcpClientAsync();
            Assert.True(sending.Wait(TimeSpan.FromSeconds(20)));
            alerts.DeleteAlertByID(stoppedAlert.AlertID);
            sending.Result.Close();
            silent.Stop();

            using var smtp = new SmtpSink();
            SaveEmailSettings(smtp.Port);
            var collector = NewCollector();
            NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "_sys_plugin_send_email", (c, a) =>
            {
                Over100(c);
                var mail = (SendEmail)a;
                mail.SendEmailTo = "ops@example.org";
                mail.EmailSubjectTemplate = "{{AlertName}} on {{Host.PreferredName}}";
                mail.EmailBodyTemplate = "<p>{{AlertName}} fired</p>{{HistoryData}}";
                mail.EmailTextBodyTemplate = "{{AlertName}} fired for {{Host.IPAddress}}";
            });

            Sample(collector, 5);
            Sample(collector, 500);
            Assert.True(smtp.Messages.TryTake(out var message, TimeSpan.FromSeconds(20)));
            Assert.Contains("Subject: alert _sys_plugin_send_email on " + Target(collector).PreferredName, message);
            Assert.Contains("alert _sys_plugin_send_email fired for 127.0.0.1", message);
            Assert.Contains("To: ops@example.org", message);
            // The recent traces are rows of one table.
            var traces = message.Substring(message.IndexOf("Recent traces"));
            Assert.Contains("<table>", traces.Substring(0, traces.IndexOf("<thead>")));
            Assert.Contains("</tbody></table>", traces);
        }

        void SaveEmailSettings(int port)
        {
            var settings = new MetaSettings(new EmailSettings { SmtpServer = "127.0.0.1", ServerPort = port, UseStartTls = false, UseSmtpAuth = false, ReturnAddress = "alerts@example.org" });
            Assert.Equal("{\"result\":null}", Daemon.Program.Call(engine, "alerts SaveEmailSettings [" + settings.Serialize(false) + "]").Result);
            Assert.Equal(port, alerts.EmailSettings.ServerPort);
        }

        [Fact]
        public void WebCallSendsEachBodyKindAndRetriesAFailedCall()
        {
            using var http = new HttpSink();
            var collector = NewCollector();
            var alert = NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "WebRestCall", (c, a) =>
            {
                Over100(c);
                var web = (WebRestCall)a;
                web.RestAddress = http.Address + "hook?host={{Host.PreferredName}}";
                web.RestMethod = "POST";
                web.RetrySeconds = 1;
            });
            var call = (WebRestCall)alert.Actions[0];
            var target = new AlertTarget { SessionID = collector.SessionID, HostID = Target(collector).HostID };
            var bodies = new Dictionary<string, (string Body, string Type, string Expected)>
            {
                ["Form"] = ("alert={{AlertName}}\nip={{Host.IPAddress}}", "application/x-www-form-urlencoded", "alert=alert+WebRestCall&ip=127.0.0.1"),
                ["Json"] = ("{\"alert\":\"{{AlertName}}\",\"n\":1}", "application/json", "{\"alert\":\"alert WebRestCall\",\"n\":1}"),
                ["XML"] = ("<a name=\"{{AlertName}}\"><ip>{{Host.IPAddress}}</ip></a>", "application/xml", "<a name=\"alert WebRestCall\">\n  <ip>127.0.0.1</ip>\n</a>"),
                ["Text"] = ("{{AlertName}} at {{Host.IPAddress}}", "text/plain", "alert WebRestCall at 127.0.0.1"),
            };
            foreach (var kind in bodies)
            {
                call.RestDataType = kind.Key;
                call.Body = kind.Value.Body;
                Assert.StartsWith("Status Code: 200", alerts.TestAlert(call, alert, target));
                var request = http.Requests.Take();
                Assert.StartsWith("/hook?host=", request.Url);
                Assert.StartsWith(kind.Value.Type, request.ContentType);
                Assert.Equal(kind.Value.Expected, request.Body);
            }

            // The running copy of the action sends its stored Form body; the first answer is broken.
            http.FailFirst = 1;
            Sample(collector, 5);
            Sample(collector, 500);
            Assert.True(http.Requests.TryTake(out var retried, TimeSpan.FromSeconds(10)));
            Assert.Equal(1, http.Failed);
            Assert.Equal("POST", retried.Method);
        }

        [Fact]
        public void SavePP2WritesItsFile()
        {
            var collector = NewCollector();
            var alert = NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "SavePP2", (c, a) =>
            {
                var save = (SavePP2Action)a;
                save.PP2Path = Path.Combine(folder, "{{AlertName}}");
                save.SecondsToSave = 60;
            });
            Sample(collector, 5);
            Sample(collector, 6);
            var target = new AlertTarget { SessionID = collector.SessionID, HostID = Target(collector).HostID };
            var saved = JObject.Parse(alerts.TestAlert(alert.Actions[0], alert, target));
            Assert.True(saved["error"] == null, saved.ToString());
            Assert.EndsWith(".pp2", (string)saved["log_file"]);
            Assert.True(new System.IO.FileInfo((string)saved["log_file"]).Length > 0);
        }

        [Fact]
        public void ModifySummaryWithoutASummaryLogsWhyNothingChanged()
        {
            var collector = NewCollector();
            var alert = NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "ModifySummary", (c, a) => Over100(c));
            Sample(collector, 5);
            Sample(collector, 500);
            Assert.Equal("No summary ID assigned to Modify Summary task.", alerts.GetAlertLogEntries().Single(e => e.AlertID == alert.AlertID).ActionDesc);
        }

        [Fact]
        public void SoundTrayAndScriptReachTheirHandlers()
        {
            var collector = NewCollector();
            NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "PlaySound", (c, a) => { Over100(c); ((PlaySound)a).SoundFile = "bell.wav"; });
            NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "TrayNotification", (c, a) => { Over100(c); ((TrayNotification)a).PopupMessageTemplate = "Slow {{Host.IPAddress}}"; });
            var script = NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "ScriptedAlertAction", (c, a) => Over100(c));
            var scripted = (ScriptedAlertAction)script.Actions[0];
            scripted.Engine.CopyPage("function PerformTestAlert(alert, collector, host) { return Name + ' ' + RenderTemplate('{{Host.IPAddress}}'); }");
            var target = new AlertTarget { SessionID = collector.SessionID, HostID = Target(collector).HostID };

            // Starting the alert plays nothing; its failure plays the sound.
            Assert.Empty(Events("alerts.PlaySound"));
            Sample(collector, 5);
            Sample(collector, 500);
            Assert.Equal("bell.wav", (string)Events("alerts.PlaySound").Single()[0]);
            Assert.Equal(new object[] { true }, Events("alerts.TrayIconChange").Single().Select(t => (object)(bool)t));
            Assert.Equal("Slow 127.0.0.1", (string)Events("alerts.TrayNotification").Single()[1]);
            Assert.Equal(2, Events("alerts.ClientAlertActionFired").Count);
            Assert.Equal(scripted.Name + " 127.0.0.1", alerts.TestAlert(scripted, script, target));
        }

        [Fact]
        public void MaskBindingStartsTheAlertOnNewHostsItMatches()
        {
            var first = NewCollector();
            var alert = NewAlert(first, Constants.LatencyOverTimeConditionTypeId, "LogToFile", (c, a) => { Over100(c); Log(a, "mask"); });
            Assert.Equal("127.0.0.0/24", alerts.AddMaskToAlert(alert.AlertID, 0, "127.0.0.0/24"));
            Assert.Null(alerts.AddMaskToAlert(alert.AlertID, 0, "127.0.0.0/24"));
            alerts.UpsertHostMask(null, alert.AlertID, "192.0.2.0/24", 8080);
            alerts.UpsertHostMask(null, alert.AlertID, "192.0.2.0/24", 8080);
            var masks = alerts.GetAlertConfigsWithTargetInfo(new object[0]).Single(a => a.Config.ID == alert.AlertID).Masks;
            Assert.Equal(new[] { 0, 8080 }, masks.Select(m => m.Port).OrderBy(p => p));

            // Mask bindings start alerts only on a collector's target: a new trace to an address in
            // the mask gets the alert, a new hop host in the mask gets none.
            var second = NewCollector();
            Assert.True(second.HostHasAlert(Target(second).HostID));
            var hop = second.Hosts.GetOrAddHost(null, "hop", IPAddress.Parse("127.0.0.2"), null);
            Assert.False(second.HostHasAlert(hop.HostID));

            // Editing a mask stops and rebuilds each running instance, so deleting the alert then stops them all.
            alerts.UpsertHostMask(masks.First(m => m.Port == 0).ID, alert.AlertID, "127.0.0.0/16", 0);
            alerts.DeleteAlertByID(alert.AlertID);
            foreach (var collector in new[] { first, second })
            {
                Sample(collector, 5);
                Sample(collector, 500);
            }
            Assert.Equal(0, Fired(alert));
        }

        [Fact]
        public void TestAlertAndRenderTemplate()
        {
            var collector = NewCollector();
            var alert = NewAlert(collector, Constants.LatencyOverTimeConditionTypeId, "LogToFile", (c, a) => Log(a, "test"));
            var target = new AlertTarget { SessionID = collector.SessionID, HostID = Target(collector).HostID };
            var tested = JObject.Parse(alerts.TestAlert(alert.Actions[0], alert, target));
            Assert.StartsWith("*** TEST ***", File.ReadAllText((string)tested["log_file"]));

            var mail = (SendEmail)alerts.CreateNewAlert("_sys_plugin_send_email", Constants.LatencyOverTimeConditionTypeId).Actions[0];
            mail.Host = collector.GetTargetHost();
            Assert.Equal("Host 127.0.0.1 (n)", mail.RenderTemplate("Host {{Host.IPAddress}} ({{AlertName}}n)"));
            // The action has no collector yet: a null value renders as nothing in a file path too.
            Assert.Equal("log-.txt", mail.RenderTemplateFilePath("log-{{Collector}}.txt"));
            // In HTML an image tag gives its content-ID reference, and attach_data no text.
            Assert.Equal("<img src=\"cid:\" />;", mail.RenderTemplate("<img src=\"{{#attach_timegraph '{}'}}\" />{{#attach_data '{}'}};", collector.SessionID, Target(collector).HostID, true, false));
            var variables = JObject.Parse(mail.GetTemplateVariables());
            Assert.Equal("{{Host.PreferredName}}", (string)variables["Host.PreferredName"]);
            Assert.Equal("{{Collector.TargetHost.PreferredName}}", (string)variables["Collector.TargetHost.PreferredName"]);
        }

        [Fact]
        public void EmailSettingsTestOnAClosedPortGivesTheSocketError()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string error = alerts.TestEmailSettings(new MetaSettings(new EmailSettings { SmtpServer = "127.0.0.1", ServerPort = closed, UseStartTls = false, ReturnAddress = "alerts@example.org" }), "ops@example.org");
            Assert.Equal("Connection refused", error);
        }

        [Fact]
        public void UnknownTypesGiveTheCodesOwnErrors()
        {
            Assert.Throws<ArgumentException>(() => alerts.CreateNewAlert("NoSuchAction", Constants.LatencyOverTimeConditionTypeId));
            Assert.Throws<ArgumentException>(() => alerts.CreateNewAlert("LogToFile", "NoSuchCondition"));
            var config = new AlertActionConfig { ActionType = "NoSuchAction", ConfigData = new JObject() };
            Assert.Throws<AlertException>(() => alerts.ConstructAlertAction(null, config, null, null));
            Assert.Throws<AlertException>(() => alerts.ConstructAlertCondition(null, new AlertConditionConfig { ConditionType = "NoSuchCondition", ConfigData = new JObject() }, null, null));
        }
    }
}
