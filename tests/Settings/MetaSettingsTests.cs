using MetaUI;
using Seldevel.Settings.Server;
using Xunit;

namespace Tests.Settings
{
    public class MetaSettingsTests
    {
        [Fact]
        public void TheTreeListsTheEditableSettingsWithTheirValuesAndWritesThemBack()
        {
            var email = new EmailSettings { SmtpServer = "mail.example.org" };
            var tree = new MetaSettings(email);
            Assert.Equal(25, tree["ServerPort"].Value);
            Assert.Equal("mail.example.org", tree["SmtpServer"].ValueStr);
            Assert.Equal(MetaSettingType.Bool, tree["UseStartTls"].ValueType);

            tree["ServerPort"].SetValue("587");
            var received = MetaSettings.Deserialize(tree.Serialize(false));
            Assert.Equal(587, received["ServerPort"].Value);
            var target = new EmailSettings();
            received.Save(target);
            Assert.Equal(587, target.ServerPort);
            Assert.Equal("mail.example.org", target.SmtpServer);
        }
    }
}
