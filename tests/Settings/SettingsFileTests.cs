using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Common;
using Xunit;

namespace Tests.Settings
{
    public class SettingsFileTests
    {
        public class Window : SerializableSettings
        {
            public Window() : base("Window") { }

            [EditableProperty, SerializableSetting("640")]
            public int Width { get; set; }

            [EditableProperty, SerializableSetting("00:00:05")]
            public TimeSpan Refresh { get; set; }
        }

        static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "settingsfile-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void GroupsAreSavedAndLoadedBack()
        {
            var dir = NewDir();
            var window = new Window { Width = 800 };
            new SettingsFile(dir, "Settings.json", window).Save();

            var loaded = new Window();
            new SettingsFile(dir, "Settings.json", loaded).Load();
            Assert.Equal(800, loaded.Width);
            Assert.Equal(TimeSpan.FromSeconds(5), loaded.Refresh);
            Assert.DoesNotContain("Refresh", File.ReadAllText(Path.Combine(dir, "Settings.json")));
        }

        [Fact]
        public async Task AWriterWaitsForTheLockAndGivesUpAfterTenSeconds()
        {
            var dir = NewDir();
            // A FIFO blocks the reader inside the lock until something writes to it.
            System.Diagnostics.Process.Start("mkfifo", Path.Combine(dir, "Settings.json")).WaitForExit();
            var reader = new SettingsFile(dir, "Settings.json", new Window());
            var holding = Task.Run(() => reader.Load());
            Thread.Sleep(500);

            var started = DateTime.UtcNow;
            Assert.Throws<ActivityDictionary>(() => new SettingsFile(dir, "Settings.json", new Window()).Save());
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(9.5));

            File.WriteAllText(Path.Combine(dir, "Settings.json"), "{}");
            await holding.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }
}
