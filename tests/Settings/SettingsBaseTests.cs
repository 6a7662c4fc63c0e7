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

            [Setting(typeof(DateTime), "2020-01-02T03:04:05.0000000")]
            public DateTime Since { get; set; }

            [Setting(null)]
            public System.Collections.Generic.List<string> Names { get; set; }
        }

        public class LongPeriods : Periods
        {
            public LongPeriods()
            {
                UpdatePropDefault(nameof(GraphPeriod), TimeSpan.FromHours(1));
            }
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
        public void TextDefaultsParseAndListItemsRoundTrip()
        {
            var periods = new Periods();
            Assert.Equal(TimeSpan.FromMinutes(10), periods.GraphPeriod);
            Assert.Equal(TimeSpan.FromSeconds(2.5), periods.Timeout);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), periods.Since);

            periods.Names = new System.Collections.Generic.List<string> { "x", null };
            Assert.Equal(new[] { "x", null }, SettingsBase.Deserialize<Periods>(periods.Serialize()).Names);
        }

        [Fact]
        public void AnUpdatedDefaultHoldsForLaterInstancesAndIsNotWritten()
        {
            var first = new LongPeriods();
            first.GraphPeriod = TimeSpan.FromHours(1);
            Assert.DoesNotContain("GraphPeriod", first.Serialize());
            Assert.Equal(TimeSpan.FromHours(1), new LongPeriods().GraphPeriod);
            Assert.Equal(TimeSpan.FromMinutes(10), new Periods().GraphPeriod);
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
