/*
 * Assembles the column set for a given grid mode and license, and keeps a static registry of
 * plugin columns that can be cleared with a notification to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public static class ReferenceSite
    {
        public static AssemblySettings JoinBookmark(
            TextFileOptions mode,
            Seldevel.Licensing.LicenseStatusMode lm,
            StoreSite stats = null)
        {
            var fs = new List<ConnectionAttribute>
            {
                new FormFactory(mode),
                new RegistryProvider(),
                new BookmarkHelper(),
                new ConnectionFactory(),
                new DeploymentType(),
                new TextFileToken()
            };
            fs.Add(new AssemblyFactory());
            fs.Add(new DeploymentFactory());
            fs.Add(new FileSite());
            fs.Add(new DomainDictionary());
            fs.Add(new ConnectionScope());
            // This column needs an exact Professional value, while the plugin columns below need
            // only the Professional flag to be set.
            if (lm == Seldevel.Licensing.LicenseStatusMode.Professional)
                fs.Add(new DockingPaneManager());
            fs.Add(new PluginType());
            var settings = new AssemblySettings();
            if (keywordsInitialized != null)
            {
                if (lm.HasFlag(Seldevel.Licensing.LicenseStatusMode.Professional))
                    fs.AddRange(keywordsInitialized);
            }

            fs.Add(new DatabaseTable());
            // Only columns whose GridType includes the mode survive, in the order they were added.
            settings.AddRange(fs.Where(c => c.GridType.HasFlag(mode)));
            if (stats != null)
                settings.StatDefs = stats;
            return settings;
        }

        public static event Action HideDevice;

        public static void EnableEditor(StubLoader ss)
        {
            keywordsInitialized.Add(ss);
        }

        public static void UnregisterServer()
        {
            keywordsInitialized.Clear();
        }

        public static void LoadPackage(Action clearPlugins)
        {
            // The registry is cleared before the callback and the event run.
            UnregisterServer();
            clearPlugins();
            // Copying the event to a local keeps the null check and the call on the same delegate.
            var hide = HideDevice;
            if (hide == null)
                return;
            hide();
        }

        public static readonly List<StubLoader> keywordsInitialized = new List<StubLoader>();
    }
}
