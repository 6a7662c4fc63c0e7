using System;
using System.IO;
using System.Linq;
using CoreLib;
using Seldevel.Licensing;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace Daemon
{
    public sealed partial class Engine
    {
        /// <summary>
        /// Creates the engine's classes in the order it needs them. The data folder is
        /// DAEMON_DATA, or a new folder under the temporary folder.
        /// </summary>
        partial void Create()
        {
            string folder = Environment.GetEnvironmentVariable("DAEMON_DATA") ?? Path.Combine(Path.GetTempPath(), "daemon-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);

            // Generators, ICMP first: the first one is the ping type of a configuration that names
            // none. The simulator needs its service, so it does not run here.
            if (!PluginInvoker.GeneratorInfos.Any(i => i.ID == MenuItemConverter.keywordsInitialized))
                PluginInvoker.GeneratorInfos.Insert(0, new PacketGenInfo { ID = MenuItemConverter.keywordsInitialized, Name = "ICMP", RequiredLicenseMode = LicenseStatusMode.Free, CreateGenerator = i => new MenuItemConverter(), CreateSettings = i => new ToolboxType() });
            // The scripted generator, when DAEMON_PACKETGEN_JS names its script.
            if (Environment.GetEnvironmentVariable("DAEMON_PACKETGEN_JS") is string script && !PluginInvoker.GeneratorInfos.Any(i => i.ID == "JavaScript"))
                PluginInvoker.GeneratorInfos.Add(new PacketGenInfo { ID = "JavaScript", Name = "JavaScript", RequiredLicenseMode = LicenseStatusMode.Free, CreateGenerator = i => new JavascriptPacketGen(i) { GetEngineJavascriptCode = () => File.ReadAllText(script) }, CreateSettings = i => new JavascriptPacketGenSettings() });
            // The traceroute generator runs "traceroute" from PATH with BSD traceroute's flags
            // (stubs/traceroute stands in for it).
            if (!PluginInvoker.GeneratorInfos.Any(i => i.ID == "Traceroute"))
                PluginInvoker.GeneratorInfos.Add(new PacketGenInfo { ID = "Traceroute", Name = "Traceroute", RequiredLicenseMode = LicenseStatusMode.Free, CreateGenerator = i => new PackageQueue(), CreateSettings = i => new VectorTree() });

            // Settings and licence: no key, no trial date; the mode that results is the one the engine runs in.
            var settings = new SettingStorage(folder, (path, required) => File.Exists(path = Path.Combine(AppContext.BaseDirectory, path)) ? File.ReadAllText(path) : required ? throw new FileNotFoundException(path) : null);
            var license = new ImageProvider(new LicenseSettingsFile(Path.Combine(folder, "licence.txt")));
            license.ApplyLicense(license.ValidateLicense().ID, LicenseStatusMode.NotSetYet);
            settings.EnsureDefaultSettingsCreated(license.GetCurrent().EffectiveMode);

            // Sessions in memory (the SQLite schema's table definitions are hidden strings), then
            // the engine: collectors, scheduler, DNS resolver, hub link.
            var engine = new ToolboxScope(settings, () => license.GetCurrent().EffectiveMode, () => license.GetCurrent() as IconList, AspectSet.Instance, new ResourceEditor());

            services["settings"] = settings;
            services["license"] = license;
            services["dns"] = AspectSet.Instance;
            services["engine"] = engine;
            var exceptions = ExceptionLog(engine, folder);
            services["exceptions"] = exceptions;
            services["support"] = new SupportTicket(engine, license, exceptions);
            // The alert store keeps its own tables, so it works without the sessions' database.
            services["alerts"] = Alerts(engine, license, new ViewScope(new BuilderSet("Data Source=" + Path.Combine(folder, "alerts.db")), ex => Print(Program.Json(new { @event = "alerts.StoreError", args = new[] { ex.Message } }))));
            // Device discovery: the engine hands a scanner to a sentinel's discovery requests.
            Func<PaneEditor> scanner = () => new PaneEditor(() => new IcmpEchoContext(), () => new ProcArpTable(), () => AspectSet.Instance);
            engine.ViewConfig(scanner);
            var discovery = scanner();
            discovery.DeviceDiscoveryEngine.LoadMacAddressMatcher();
            services["discovery"] = discovery;
            // Screens from the pages in <data>/screens; views of targets, graphs and summaries.
            services["screens"] = new ScreenService.ScreenServer(new PageFolder(Path.Combine(folder, "screens")), null);
            services["views"] = new TraceViews(engine, license);
            findCollector = id => engine.PrintPartition(id);
        }

        /// <summary>The screen service's page loader: files of one folder.</summary>
        sealed class PageFolder : RegistrySite
        {
            readonly string folder;

            public PageFolder(string folder) => this.folder = folder;

            public override byte[] UnregisterServer(string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllBytes(Path.Combine(folder, name)) : null;
        }
    }
}
