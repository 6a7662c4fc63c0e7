using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using NGraphics;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;

namespace CoreLib
{
    /// <summary>
    /// The views as the start's commands reach them, built over the engine's members the way the
    /// user interface builds them: one target (hop table, time graph), a summary of targets, and
    /// their renderings to PNG files. There is no UI thread, so UI work runs on the caller's thread.
    /// </summary>
    public class TraceViews
    {
        private readonly IPingServer engine;
        private readonly ILicenseService licenses;
        private readonly DisplaySettings display = DisplaySettings.GetDefaults();

        public TraceViews(IPingServer engine, ILicenseService licenses)
        {
            this.engine = engine;
            this.licenses = licenses;
        }

        private AssemblySettings Columns()
        {
            var columns = ReferenceSite.JoinBookmark(TextFileOptions.None, licenses.GetCurrent().EffectiveMode);
            columns.StatDefs = new StoreSite(engine.GetAllHostStatDefs().GetAwaiter().GetResult());
            return columns;
        }

        private static void Window(ProcessTree temporals, DateTime end, TimeSpan period)
        {
            temporals.DefaultFocusPeriod = temporals.FocusPeriod = temporals.TimeGraphPeriod = period;
            temporals.TimeGraphRightTime = end;
        }

        /// <summary>
        /// One target's view model over the period that ends at end, its hop table loaded.
        /// </summary>
        public ConfigStack Target(string collectorID, DateTime end, TimeSpan period)
        {
            var target = new ConfigStack(engine, licenses, display, new GeneralSettings(), Columns(), (action, timeout) => action());
            target.DriveGroup.GetControlHeight = () => 0; // no pane, so no jitter graphs
            target.JoinWindow(engine.GetCollectorByID(collectorID), false);
            Window(target.WorkingSetSource, end, period);
            target.TraceGraphViewModel.RefreshNow(end);
            return target;
        }

        public List<StreamList> HopTable(string collectorID, DateTime end, TimeSpan period) => Target(collectorID, end, period).TraceGraphViewModel.GetRows();

        /// <summary>
        /// A host's time graph with points buckets over the period that ends at end.
        /// </summary>
        public DeviceInfo[] TimeGraph(string collectorID, int hostID, DateTime end, TimeSpan period, int points)
        {
            var target = Target(collectorID, end, period);
            return Load(target.DisableDevice(target.OpenMemory(hostID)), points).ReplaceDockingPane();
        }

        private static ClientSet Load(ClientSet graph, double points)
        {
            graph.PlotPointCount = (int)points;
            graph.CleanMemory(true);
            return graph;
        }

        /// <summary>
        /// The summary's rows with their statistics over the period that ends at end.
        /// </summary>
        public ReadOnlyCollection<StreamSet> Summary(string summaryID, DateTime end, TimeSpan period) => Pane(summaryID, end, period).OrderStub();

        private PaneSettings Pane(string summaryID, DateTime end, TimeSpan period)
        {
            var summary = new PaneSettings(engine, engine.FindSummaryByUniqueID(summaryID), display, new GeneralSettings(), Columns(), licenses.GetCurrent().EffectiveMode);
            summary.DriveGroup.GetControlHeight = () => 0;
            Window(summary.WorkingSetSource, end, period);
            summary.AddStub().GetAwaiter().GetResult();
            summary.DisconnectIcon();
            return summary;
        }

        /// <summary>
        /// The target's hop table and the time graph of each hop (height pixels each) as a PNG file.
        /// </summary>
        public void RenderTarget(string collectorID, DateTime end, TimeSpan period, string path, double width = 800, double height = 100)
        {
            var target = Target(collectorID, end, period);
            foreach (var hop in target.TraceGraphViewModel.GetRows())
                Load(target.DisableDevice(hop.Host), width);
            IImageCanvas canvas = null;
            new ClientEditor(target.TraceGraphViewModel, target.DriveGroup, display).CheckDirectory(width, height, target.ColDefs, null, (w, h) => canvas = new SkiaCanvas(new Size(w, h)));
            Save(canvas, path);
        }

        /// <summary>
        /// The time graph of each summary row (height pixels each) as a PNG file.
        /// </summary>
        public void RenderSummary(string summaryID, DateTime end, TimeSpan period, string path, double width = 800, double height = 100)
        {
            var summary = Pane(summaryID, end, period);
            var graphs = summary.OrderStub().Select(row => Load(summary.AllocateFile(row), width)).ToList();
            var canvas = new SkiaCanvas(new Size(width, height * graphs.Count));
            var editor = new ClientEditor(null, summary.DriveGroup, display);
            foreach (var graph in graphs)
            {
                editor.ShowConfig(graph, canvas, new Size(width, height));
                canvas.Translate(0, height);
            }
            Save(canvas, path);
        }

        private static void Save(IImageCanvas canvas, string path)
        {
            using (var file = File.Create(path))
                canvas.GetImage().SaveAsPng(file);
        }
    }
}
