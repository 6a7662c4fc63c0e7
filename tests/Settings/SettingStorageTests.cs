using System;
using System.IO;
using MetaUI;
using Seldevel.Licensing;
using Seldevel.Settings;
using Xunit;

namespace Tests.Settings
{
    public class SettingStorageTests
    {
        static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static SettingStorage Open(string dir) => new SettingStorage(dir, (path, required) => null);

        [Fact]
        public void ClientAndServerSettingsAreSavedAndLoadedBack()
        {
            var dir = NewDir();
            var storage = Open(dir);
            var client = storage.GetClientSettings();
            client.General.ShowWelcomeScreen = 2;
            client.Configurations[0].DisplaySettings.GraphPeriod = TimeSpan.FromMinutes(30);
            storage.SaveClientSettings(client);
            var server = storage.GetServerSettings();
            server.DatabaseFolder = "/data/traces";
            server.WebServerSettings.Port = 8080;
            storage.SaveServerSettings(server);

            var again = Open(dir);
            Assert.Equal(2, again.GetClientSettings().General.ShowWelcomeScreen);
            Assert.Equal(TimeSpan.FromMinutes(30), again.GetClientSettings().Configurations[0].DisplaySettings.GraphPeriod);
            Assert.Equal(client.Configurations[0].ID, again.GetClientSettings().Configurations[0].ID);
            Assert.Equal("/data/traces", again.GetServerSettings().DatabaseFolder);
            Assert.Equal(8080, again.GetServerSettings().WebServerSettings.Port);
        }

        [Fact]
        public void ClientDefaultsApply()
        {
            var storage = Open(NewDir());
            var display = storage.GetClientSettings().Configurations[0].DisplaySettings;
            Assert.Equal(TimeSpan.FromMinutes(10), display.GraphPeriod);
            Assert.Equal(5, storage.GetClientSettings().General.ShowWelcomeScreen);
            Assert.Equal(7464, storage.GetServerSettings().WebServerSettings.Port);
        }

        [Fact]
        public void FreeModeKeepsServerConfigurationsInMemory()
        {
            var dir = NewDir();
            var storage = Open(dir);
            storage.EnsureDefaultSettingsCreated(LicenseStatusMode.Free);
            var server = storage.GetServerSettings();
            Assert.Single(server.Configurations);
            server.DatabaseFolder = "/elsewhere";
            server.Configurations.Add(storage.CreateServerConfiguration());
            storage.SaveServerSettings(server);

            var again = Open(dir).GetServerSettings();
            Assert.Null(again.DatabaseFolder);
            Assert.Single(again.Configurations);
        }

        [Fact]
        public void TheSettingsTreeListsEditableSettingsWithTheirValues()
        {
            var storage = Open(NewDir());
            var tree = new MetaSettings(storage.GetClientSettings());
            Assert.Equal(5, tree["ShowWelcomeScreen"].Value);
            Assert.Equal("General\\ShowWelcomeScreen", tree["ShowWelcomeScreen"].Path);
            Assert.Equal(TimeSpan.FromMinutes(10), tree["GraphPeriod"].Value);
            Assert.Null(tree["BaseConfiguration"]);

            tree["ShowWelcomeScreen"].SetValue("3");
            var back = MetaSettings.Deserialize(tree.Serialize(false));
            var target = new ClientSettings();
            back.Save(target);
            Assert.Equal(3, target.General.ShowWelcomeScreen);
        }
    }
}
