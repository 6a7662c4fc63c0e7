using System;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using Seldevel.Controller;
using Seldevel.PacketGenerator;
using Seldevel.Settings;
using Seldevel.Settings.Server;
using Xunit;

namespace Tests.Settings
{
    public class SettingsBaseTests
    {
        public class Periods : SettingsBase
        {
            [Setting(typeof(TimeSpan), "0:00:10:00.0")]
            public TimeSpan GraphPeriod { get; set; }

            [Setting(typeof(TimeSpan), "0:00:00:02.5")]
            public TimeSpan Timeout { get; set; }
        }

        [Fact]
        public void DefaultsApplyAndOnlyChangedValuesAreWritten()
        {
            var email = new EmailSettings();
            Assert.Equal(25, email.ServerPort);
            Assert.True(email.UseStartTls);
            Assert.Equal(7464, new WebServerSettings().Port);

            email.SmtpServer = "mail.example.org";
            var json = email.Serialize();
            Assert.Contains("mail.example.org", json);
            Assert.DoesNotContain("ServerPort", json);
            Assert.DoesNotContain("UseStartTls", json);

            var back = SettingsBase.Deserialize<EmailSettings>(json);
            Assert.Equal("mail.example.org", back.SmtpServer);
            Assert.Equal(25, back.ServerPort);
        }

        [Fact]
        public void TimeSpanDefaultsInDaysColonFormParse()
        {
            var periods = new Periods();
            Assert.Equal(TimeSpan.FromMinutes(10), periods.GraphPeriod);
            Assert.Equal(TimeSpan.FromSeconds(2.5), periods.Timeout);
        }

        [Fact]
        public void ACollectorCopyTakesEditedGeneratorSettingsAndAnUnsetCargoTextGivesNoPayload()
        {
            var source = new CollectorSettings { PacketGenSettingsJSON = JObject.Parse("{\"Settings\":{\"port\":1}}") };
            dynamic edited = new ExpandoObject();
            edited.port = 2;
            source.PacketGenSettings = new JavascriptPacketGenSettings { Settings = edited };
            var copy = new CollectorSettings();
            copy.CopyFrom(source);
            Assert.Equal(2, (int)copy.PacketGenSettingsJSON["Settings"]["port"]);

            Assert.Empty(new CollectorSettings { AdvCargo = AdvancedCargo.File }.GetCargoValue());
        }
    }
}
