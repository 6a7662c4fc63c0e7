/*
 * Builds one report image for a traced route: a summary header, a table with one row per hop plus
 * a latency column, one time graph per hop, dated comment lines and a footer. CheckDirectory is
 * the entry point. It adds up the height of each area, asks the ToolboxManager delegate for a
 * canvas of that total size, then draws the areas from top to bottom, moving the origin down with
 * Translate after each one. Each hop graph goes through ShowConfig, which first sets the four
 * margins in ThemeHandler from text measurements and then draws its layers in a fixed order. Most
 * drawing methods wrap their transforms in SaveState/RestoreState so the shared origin is
 * unchanged when they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LocalizationResources;
using NGraphics;
using Seldevel.Licensing;

namespace CoreLib
{
    public partial class ClientEditor
    {
        /// <summary>
        /// Holds the four margins around each hop's plot area: FunctionType on the left, LoginMode
        /// on the right, ExportButton at the top and keyEvent at the bottom. ShowConfig takes them
        /// off the hop's size to get the plot size. It is public and mutable, and ViewConfig
        /// overwrites all four every time a hop graph is drawn.
        /// </summary>
        public MemoryProvider ThemeHandler;
        /// <summary>
        /// Supplies the warn and critical latency thresholds and the packet-loss scale and switch
        /// used by the summary legend, the hop graphs and the table's latency column.
        /// </summary>
        private Seldevel.Settings.DisplaySettings displaySettings;
        /// <summary>
        /// Supplies the hops to draw (its ShowConfig call, not this class's method of the same
        /// name) and the license mode shown in the footer.
        /// </summary>
        private DiskContext diskContext;
        /// <summary>
        /// Chosen once, when the type is first initialized, from the static flag
        /// PackageStack.UnregisterServer. Both fonts are shared by every instance, and every
        /// measurement and text draw in this class uses one of them.
        /// </summary>
        public static Font ValueFont = PackageStack.UnregisterServer
             ? new Font("Consolas", 13)
             : new Font("Courier New", 13);
        public static Font LabelFont = PackageStack.UnregisterServer
             ? new Font("Consolas", 12)
             : new Font("Courier New", 12);
        /// <summary>
        /// Source of the table rows, the target host, the focus times, the route's maximum latency
        /// and the destination and zero-sample flags.
        /// </summary>
        private DialogTree grap;
        public ClientEditor(DialogTree grap, DiskContext diskContext, Seldevel.Settings.DisplaySettings displaySettings)
        {
            // All four margins start at 20. They stay at 20 only until the first ShowConfig call,
            // because ViewConfig replaces them with measured values.
            ThemeHandler = new MemoryProvider { ExportButton = 20, FunctionType = 20, LoginMode = 20, keyEvent = 20 };
            this.diskContext = diskContext;
            this.grap = grap;
            this.displaySettings = displaySettings;
        }
        #region-[Build]

        /// <summary>
        /// Reserves RowCount + 2 rows of ExtractMethod height: one for the column header and one
        /// after the hop rows for the closing summary row that CheckSymbol draws when
        /// grap.FinalDestinationReached is set. For example, 5 rows of 22 give 7 × 22 = 154. The
        /// space is reserved whether or not the summary row is drawn.
        /// </summary>
        public double RebuildDockingPane()
        {
            return (grap.RowCount + 2) * ExtractMethod();
        }
        /// <summary>
        /// Builds the whole report image.
        /// </summary>
        /// <param name="width">Width.</param>
        /// <param name="height">Height of each hop graph.</param>
        /// <param name="plotSettings">Plot settings.</param>
        /// <param name="columnDisplayStates">Column display states.</param>
        /// <param name="toolboxManager">Creates the canvas for the given size.</param>
        public void CheckDirectory(double width,
                                     double height,
                                     AssemblySettings plotSettings,
                                     CommandList columnDisplayStates,
                                     ToolboxManager toolboxManager)
        {
            // Create the big image
            ICollection<ClientSet> sortedHops = diskContext.ShowConfig ();
            // Sorting by HopNumber puts the hop graphs in route order and makes index 0 the first
            // hop, which is the only hop whose comments are listed.
            var hopStats = sortedHops.OrderBy (s => s.HopNumber).ToList ();
            // With no hops, commentArea stays 0 and comments stays null, so the comment section
            // takes no space and is skipped when drawing.
            double commentArea = 0;
            List<Seldevel.Model.IComment> comments = null;
            if (hopStats.Count > 0) {
                // Comments only on first hop for now.
                comments = hopStats [0].AllocateFile (true);
                // Gives each comment a 22-pixel band, the same step the drawing loop below uses
                // with Translate(0, 22).
                commentArea = comments.Count * 22;
            }
            // Each area height comes from a virtual method or a parameter, so an override changes
            // both the canvas size and the layout. For example, summary 66 + header and rows (5 +
            // 2) × 22 = 154 + 3 hops × 100 = 300 + footer 22 + 2 comments × 22 = 44 gives 586.
            double summaryArea = EnableEditor ();
            double gridHeaderArea = RebuildDockingPane ();
            double gridArea = hopStats.Count * height;
            double footerArea = LoadPackage ();
            double totalHeight = summaryArea + gridHeaderArea + gridArea + footerArea + commentArea;

            // The delegate is called once with the full width and total height, and every later
            // step draws on the canvas it returns.
            ICanvas graphics = toolboxManager (width, totalHeight);

            // White background
            graphics.SaveState ();
            // Paints the whole canvas before anything else, so areas that draw nothing (such as an
            // unused summary row slot) keep this colour.
            graphics.FillRectangle (0, 0, width, totalHeight, DiskService.HideDevice (StreamLayout.windowID));
            graphics.RestoreState ();

            // Summary
            this.UnregisterServer (graphics, new Size (width, summaryArea));
            // These translations are not undone by RestoreState in this method, so they build up:
            // each area is drawn at the origin left by the previous one.
            graphics.Translate (0, summaryArea);

            // Column Headers
            this.CheckSymbol (graphics, new Size (width, gridHeaderArea), plotSettings, columnDisplayStates);

            // Hop Graphs
            graphics.Translate (0, gridHeaderArea);
            // Each hop graph gets exactly `height` pixels, and the origin moves down by that
            // amount after each one, matching gridArea above.
            for (int i = 0; i < hopStats.Count; i++) {
                this.ShowConfig (hopStats.ElementAt (i), graphics, new Size (width, height));
                graphics.Translate (0, height);
            }

            // Comments
            if (comments != null) {
                // Comments are listed oldest first. Each line shows the local date and time, two
                // spaces and the comment text.
                foreach (Seldevel.Model.IComment comment in comments.OrderBy (hc => hc.Date)) {
                    var s = comment.Date.ToLocalTime ().ToString () + "  " + comment.Contents;
                    // The text rectangle sits at y 19 inside its 22-pixel band, indented 4 pixels.
                    graphics.DrawText (s, new Rect (4, 19, width, 22), ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush (Colors.Black));
                    graphics.Translate (0, 22);
                }
            }

            // Footer
            this.ExtractEditor (graphics, new Size (width, footerArea));
        }
        #endregion

        #region-[Gdi]
        /// <summary>
        /// Reduce to the point where you don't see the anti-alias on the edges.
        /// </summary>
        /// <param name="originalValue">Original value.</param>
        private void ReduceGroup(Rect originalValue)
        {
            // Rounds the X and Y of the given rectangle to whole pixels. Width and height are left
            // unchanged.
            originalValue.X = Math.Round(originalValue.X);
            originalValue.Y = Math.Round(originalValue.Y);
        }
        /// <summary>
        /// Gets the width of the string.
        /// </summary>
        /// <returns>The string width.</returns>
        /// <param name="g">Canvas.</param>
        /// <param name="font">Font.</param>
        /// <param name="s">S.</param>
        protected virtual double HideDevice(ICanvas g, Font font, string s)
        {
            // Returns only the measured width. OrderStub passes this method as the measuring
            // callback to the tick-mark layout, so an override changes how tick labels are spaced.
            TextMetrics tm = g.MeasureText (s, font);
            return tm.Width;
        }
        /// <summary>
        /// Adds a dashed line path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        /// <param name="dashLength">Dash length.</param>
        /// <param name="offset">Offset of the first dash.</param>
        protected virtual void JoinBookmark(List<PathOp> path, Point from, Point to, double dashLength, double offset = 0)
        {
            // Supports only horizontal and vertical lines. If the two Y values are equal the line
            // runs along X at from.Y; otherwise it runs along Y at from.X, and to.X is ignored.
            bool isHorizontal = (from.Y == to.Y);
            // The offset moves the start of the first dash along the line. HideProcess uses it to
            // shift the pattern's phase.
            var from_ = isHorizontal ? (from.X + offset) : (from.Y + offset);
            var to_ = isHorizontal ? to.X : to.Y;

            // Dashes and gaps have the same length, so the pattern repeats every 2 × dashLength.
            // If `to` is not past `from` plus the offset, no dash is added. Example: from 0 to 20
            // with dash 7 and offset 0 gives dashes 0–7 and 14–20.
            for (var pos = from_; pos < to_; pos += dashLength * 2) {
                // Cuts the last dash short so it never runs past the end point.
                var end = Math.Min (pos + dashLength, to_);
                if (isHorizontal) {
                    path.Add (new MoveTo (pos, from.Y));
                    path.Add (new LineTo (end, from.Y));
                } else {
                    path.Add (new MoveTo (from.X, pos));
                    path.Add (new LineTo (from.X, end));
                }
            }
        }

        #endregion

        #region-[Editor Area]
        /// <summary>
        /// The height of the summary area.
        /// <para>Derived classes can override the height of the summary area by overriding this method.</para>
        /// </summary>
        protected virtual double EnableEditor() => 66;
        /// <summary>
        /// Draws the summary area.
        /// </summary>
        /// <param name="g">Canvas.</param>
        /// <param name="size">Size.</param>
        protected virtual void UnregisterServer(ICanvas g, Size size)
        {
            // The three label strings are measured with LabelFont. Their widths decide where the
            // right-aligned label column ends.
            string stringWidth = Strings.ScreenShotHeaderTargetLabel;
            TextMetrics stringWidthMetrics = g.MeasureText (stringWidth, ClientEditor.LabelFont);

            string timedText = Strings.ScreenShotHeaderIPLabel;
            TextMetrics timedMetris = g.MeasureText (timedText, ClientEditor.LabelFont);

            string localName = Strings.ScreenShotHeaderSamplesTimed;
            TextMetrics localNameMetrics = g.MeasureText (localName, ClientEditor.LabelFont);

            // Host
            string host = grap.GetTargetHost ().PreferredName;
            TextMetrics hostMetrics = g.MeasureText (host, ClientEditor.ValueFont);

            // IP
            string targetIP = grap.GetTargetHost ().IPAddress.ToString ();
            TextMetrics targetIPMetrics = g.MeasureText (targetIP, ClientEditor.ValueFont);

            // Times
            string dateString = string.Format (LocalizationResources.Strings.ScreenShotHeaderFromToTimes, grap.GraphTemporals.FocusLeftTime.ToLocalTime ().ToString (StreamEventArgs.HideDevice (1730)), grap.GraphTemporals.FocusRightTime.ToLocalTime ().ToString (StreamEventArgs.HideDevice (1730)));
            TextMetrics dateStringMetrics = g.MeasureText (dateString, ClientEditor.LabelFont);
            // Area
            double pad = stringWidthMetrics.Size.Height / 2;
            // The label column ends pad pixels past the wider of the first and third labels. Each
            // label is right-aligned to that edge by setting its X to labelWidth minus its own
            // width.
            double labelWidth = Math.Max (localNameMetrics.Width, stringWidthMetrics.Width) + pad;
            // The first row starts one label height plus pad down from the top.
            var stringWidthRect = new Rect (labelWidth - stringWidthMetrics.Width, stringWidthMetrics.Size.Height + pad, stringWidthMetrics.Width, stringWidthMetrics.Size.Height);
            g.DrawText (stringWidth, stringWidthRect, ClientEditor.LabelFont, TextAlignment.Left, null, AddinCollection.keywordsInitialized);
            // The second row starts pad below the bottom of the first.
            var timedMetrisRect = new Rect (labelWidth - timedMetris.Width, stringWidthRect.Bottom + pad, timedMetris.Width, timedMetris.Size.Height);
            g.DrawText (timedText, timedMetrisRect, ClientEditor.LabelFont, TextAlignment.Left, null, AddinCollection.keywordsInitialized);
            // The third row is placed one label height plus pad below the second row's Y.
            var sampledMetrisRect = new Rect (labelWidth - localNameMetrics.Width, timedMetrisRect.Y + stringWidthMetrics.Size.Height + pad, localNameMetrics.Width, localNameMetrics.Size.Height);
            g.DrawText (localName, sampledMetrisRect, ClientEditor.LabelFont, TextAlignment.Left, null, AddinCollection.keywordsInitialized);

            // The value column starts pad to the right of the label column. Each value shares the
            // Y of the label on its row.
            double left = labelWidth + pad;
            var hostRect = new Rect (left, stringWidthRect.Y, hostMetrics.Width, hostMetrics.Size.Height);
            g.DrawText (host, hostRect, ClientEditor.ValueFont, TextAlignment.Left, null, AddinCollection.keywordsInitialized);
            var targetIPRect = new Rect (left, timedMetrisRect.Y, targetIPMetrics.Width, targetIPMetrics.Size.Height);
            g.DrawText (targetIP, targetIPRect, ClientEditor.ValueFont, TextAlignment.Left, null, AddinCollection.keywordsInitialized);
            var dateRect = new Rect (left, sampledMetrisRect.Y, dateStringMetrics.Width, dateStringMetrics.Size.Height);
            g.DrawText (dateString, dateRect, ClientEditor.LabelFont, TextAlignment.Left, null, AddinCollection.keywordsInitialized);
            // Latency indicators
            // Latency Settings
            var latencyText = string.Format (Strings.ScreenShotHeaderLatencyLegend, this.displaySettings.LatencyLevelWarn);
            var latencyMetrics = g.MeasureText (latencyText, ClientEditor.LabelFont);
            var latencyText2 = string.Format (Strings.ScreenShotHeaderLatencyLegend, this.displaySettings.LatencyLevelCritical);
            var latencyMetrics2 = g.MeasureText (latencyText2, ClientEditor.LabelFont);
            // spacer is a fifth of the 70-pixel gap, so 14 pixels.
            var gap = 70.0;
            var spacer = gap / 5;
            // Example: legend texts 60 and 70 wide give a block 200 wide, and each of the three
            // bars below is about 66.7 wide.
            var textBlockWidth = latencyMetrics.Width + latencyMetrics2.Width + gap;
            var indicatorHeight = 8.0;
            var textblockHeight = indicatorHeight + latencyMetrics.Size.Height + pad;
            // Right-aligns the block so it ends pad pixels from the right edge of the summary.
            var x = size.Width - textBlockWidth - pad; // This is the Start for the text.
            // Centres the block vertically in the height given by EnableEditor, not in
            // size.Height.
            var y = EnableEditor () / 2 - textblockHeight / 2;
            // The first text starts two spacers (28 pixels) in from the block's left edge. The
            // second text starts one spacer after the first text ends.
            var textA = new Point (x + spacer * 2, y + latencyMetrics.Size.Height);
            g.DrawText (latencyText, textA, ClientEditor.LabelFont, new SolidBrush (Colors.Black));
            var textB = new Point (textA.X + latencyMetrics.Width + spacer, y + latencyMetrics.Size.Height);
            g.DrawText (latencyText2, textB, ClientEditor.LabelFont, new SolidBrush (Colors.Black));
            // Bars
            var latencyY = y + textblockHeight - indicatorHeight;
            var latencyWidth = textBlockWidth / 3;
            var warnLatencyArea = new Rect (x, latencyY, latencyWidth, indicatorHeight);
            g.FillRectangle (warnLatencyArea, DiskService.HideDevice (StreamLayout.keywordsInitialized));
            var thresHoldLatencyArea = new Rect (x + latencyWidth, latencyY, latencyWidth, indicatorHeight);
            g.FillRectangle (thresHoldLatencyArea, DiskService.HideDevice (StreamLayout.currentData));
            var maxLatencyArea = new Rect (x + latencyWidth * 2, latencyY, latencyWidth, indicatorHeight);
            g.FillRectangle (maxLatencyArea, DiskService.HideDevice (StreamLayout.logID));
        }
        /// <summary>
        /// The height of the footer.
        /// </summary>
        /// <returns>The footer height.</returns>
        protected virtual double LoadPackage() => 22;
        /// <summary>
        /// Draws the footer.
        /// </summary>
        /// <param name="g">Canvas.</param>
        /// <param name="wSize">W size.</param>
        protected virtual void ExtractEditor(ICanvas g, Size wSize)
        {
			// A 1-pixel separator across the top. The 0.5 offset centres the line on a pixel row.
			g.DrawLine (0, .5, wSize.Width, .5, Colors.LightGray, 1);
            string editionName = "";
            // A null diskContext falls back to Unknown. Unknown, or any mode not matched below,
            // leaves the edition name empty in the footer text.
            LicenseStatusMode mode = this.diskContext?.EffectiveMode ?? LicenseStatusMode.Unknown;
            if (mode == LicenseStatusMode.Free)
                editionName = Strings.EditionNameFree;
            else if (mode == LicenseStatusMode.Standard)
                editionName = Strings.EditionNameStandard;
            else if (mode == LicenseStatusMode.Professional)
                editionName = Strings.EditionNamePro;

            // The footer text is a localized format filled with EmulatorSite.HideDevice and the
            // edition name.
            var endUpText = string.Format (Strings.ScreenShotFooterText, EmulatorSite.HideDevice.ToString (), editionName);
            var metrics = g.MeasureText (endUpText, ClientEditor.LabelFont);
            // Centered
            double x = (wSize.Width - metrics.Width) / 2;
            double y = (wSize.Height - metrics.Size.Height) / 3; 
            var area = new Rect (x, y + metrics.Size.Height, metrics.Width, metrics.Size.Height);
            g.DrawText (endUpText, area, ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush (Colors.Black));
        }
        #endregion

        #region-[Hop Graph]
        /// <summary>
        /// Draws the backgrounds of a hop's graph.
        /// </summary>
        /// <param name="alertHops">Hop.</param>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="graphSize">Graph size.</param>
        /// <param name="unit">Maximum latency.</param>
        protected virtual void OrderXmlFile(ClientSet alertHops, ICanvas graphics, Size size, Size graphSize, float unit)
        {
            // Paints the plot bands, and the caller draws every other layer on top of them.
            graphics.SaveState ();

            // White box for the graph.
            graphics.FillRectangle (0, 0, size.Width, size.Height, DiskService.HideDevice (StreamLayout.containerSet));
            // Together with the next two lines, this mirrors both axes. Local (0,0) lands at the
            // plot's right edge and at keyEvent plus the plot height, which is the plot's bottom
            // because ViewConfig sets the top and bottom margins to the same value. Full-width
            // rectangles anchored at y 0 therefore grow upward from the bottom.
            graphics.Translate (ThemeHandler.FunctionType, ThemeHandler.keyEvent);
            graphics.Scale (-1, -1);
            graphics.Translate (-graphSize.Width, -graphSize.Height);
            // Packet loss background
            graphics.FillRectangle (0, 0, graphSize.Width, graphSize.Height, DiskService.HideDevice (StreamLayout.nextNode));
            // Latency background
            graphics.FillRectangle (0, 0, graphSize.Width, Math.Min (graphSize.Height, displaySettings.LatencyLevelCritical / unit * graphSize.Height), DiskService.HideDevice (StreamLayout.childOptions));
            graphics.FillRectangle (0, 0, graphSize.Width, Math.Min (graphSize.Height, displaySettings.LatencyLevelWarn / unit * graphSize.Height), DiskService.HideDevice (StreamLayout.reasonCache));

            graphics.RestoreState ();
        }
        /// <summary>
        /// Draws the latency grid lines and their labels.
        /// </summary>
        /// <param name="alertHops">Hop.</param>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="graphSize">Graph size.</param>
        /// <param name="pointInSeconds">Point in seconds.</param>
        /// <param name="x1industry">Offset of the right edge.</param>
        protected virtual void HideProcess(ClientSet alertHops, ICanvas graphics, Size size, Size graphSize, double pointInSeconds, double x1industry)
        {
            // Moves the origin to the plot's top-left corner without flipping, so y grows downward
            // here.
            graphics.SaveState ();

            graphics.Translate (ThemeHandler.FunctionType, ThemeHandler.ExportButton);
            // Draw lines
            if (alertHops.ViewPeriod.Ticks == 0) {
                alertHops.ViewPeriod = TimeSpan.FromMinutes (10);
            }
            // Ticks per plot pixel. Example: 10 minutes is 6,000,000,000 ticks, and a 600-pixel
            // plot gives 10,000,000 ticks (one second) per pixel.
            var ticks = (long)(alertHops.ViewPeriod.Ticks / graphSize.Width);

            // These steps compute the dash phase for the grid lines. It starts at minus x1industry
            // and adds the whole number of pixel steps between OldestPossibleTime and the time
            // Utils.ProjectEventArgsStubResolver.JoinBookmark returns for ViewRightTime. The
            // division is on longs, so it is already whole before Floor.
            double v = -1 * x1industry;	// the right
            long t = (Utils.ProjectEventArgsStubResolver.JoinBookmark (alertHops.ViewRightTime, ticks) - alertHops.OldestPossibleTime).Ticks;
            v += Math.Floor ((double)(t / ticks));
            // The phase is reduced modulo 7 (the dash length) and subtracted from 7. Example: 1003
            // steps and x1industry 0.4 give 1002.6, then 1002.6 % 7 = 1.6, and a phase of 5.4.
            v = v % 7;
            v = 7 - v;

            var path = new List<PathOp> ();
            // The hop works out the Y of each latency grid line and the latency step between lines
            // from the display settings and the plot height.
            var latencyGraphSize = alertHops.FreeEmulator (displaySettings, graphSize.Height);
            double previousX = double.NaN;

            // One brush is shared by all grid labels.
            var fillBlushPath = new SolidBrush (Color.FromHSB (0, 0, .03f, .17f));
            
            // Each grid line becomes a dashed horizontal across the plot, with dashes of 7 and the
            // phase above. It is labelled with (i + 1) × LatencyIncrement, drawn 5 pixels from the
            // left, one text height below a point 2 pixels under the line.
            for (var i = 0; i < latencyGraphSize.LatencyHeights.Count; i++) {
                var latencyHeight = latencyGraphSize.LatencyHeights [i];
                this.JoinBookmark (path, new Point (0, latencyHeight), new Point (graphSize.Width, latencyHeight), 7, v);

                var label = ToolbarToken.HideDevice ((i + 1) * latencyGraphSize.LatencyIncrement, StreamEventArgs.HideDevice (1744));
                previousX = latencyGraphSize.LatencyHeights [i] + 2;
                var textSize = graphics.MeasureText (label, ClientEditor.LabelFont);
                graphics.DrawText (label, new Rect (5, previousX + textSize.Size.Height, textSize.Width, textSize.Size.Height), ClientEditor.LabelFont, TextAlignment.Left, null, fillBlushPath);
            }

            // All grid dashes go into one path and are stroked once, with pointInSeconds (1 from
            // ShowConfig) as the pen width.
            graphics.DrawPath (path, new Pen (DiskService.HideDevice (StreamLayout.valuesInitialized), pointInSeconds), AddinCollection.keywordsInitialized);

            graphics.RestoreState ();
        }

        /// <summary>
        /// Plots each bucket of the hop as one pixel column: a full-height line for
        /// non-participating buckets, a short latency mark and a packet-loss bar rising from the
        /// bottom.
        /// </summary>
        protected virtual void CopyPage(ClientSet alertHops, ICanvas graphics, Size size, Size graphSize, double pointInSeconds, double x1industry, DeviceInfo[] hopStats, float unit)
        {
            graphics.SaveState ();
            // Moves the origin to the plot's top-left corner.
            graphics.Translate (ThemeHandler.FunctionType, ThemeHandler.ExportButton);

            // Draw graph
            graphics.Scale (1, -1);
            graphics.Translate (x1industry + 1, -(graphSize.Height)); // 1 pixel offset so that odd-radius circle is aligned.
            var pathLine = new List<PathOp> ();
            var pathPacketLoss = new List<PathOp> ();
            var pathCenterLine = new List<PathOp> ();
            // A bucket is skipped when it is null, when its keywordsInitialized flag is false, or
            // when its AverageLatency equals DialogHelper.queryHeader.
            foreach (var hopStat in hopStats) {
                if (hopStat == null)
                    continue;
                if (!hopStat.keywordsInitialized)
                    continue;
                if (hopStat.AverageLatency == DialogHelper.queryHeader)
                    continue;
                var x = hopStat.BucketNumber / 1.0;
                // Buckets flagged HasNotParticipating get a line over the full plot height in the
                // centre-line colour.
                if (hopStat.HasNotParticipating) {
                    pathCenterLine.Add (new MoveTo (x, 0));
                    pathCenterLine.Add (new LineTo (x, graphSize.Height));
                }
                // Only plot if AVG is not -1
                if (hopStat.AverageLatency >= 0) {
                    // The average is scaled to the plot height minus 2 and the mark is 2 pixels
                    // tall. When AverageLatencyConnector is not NaN, the mark's start moves to the
                    // connector's scaled value, so the mark stretches from there to 2 above the
                    // average. Example: unit 100, plot 82, average 50 and connector 30 give 24 →
                    // 42.
                    double x0 = Math.Round (hopStat.AverageLatency / unit * (graphSize.Height - 2));
                    double x1 = x0 + 2;
                    if (!float.IsNaN (hopStat.AverageLatencyConnector)) {
                        x0 = Math.Round (hopStat.AverageLatencyConnector / unit * (graphSize.Height - 2));
                    }
                    // The mark is dropped when its top would be above the plot.
                    if (x1 <= graphSize.Height) {
                        pathLine.Add (new MoveTo (x, x0));
                        pathLine.Add (new LineTo (x, x1));
                    }
                }
                // Only plot if PacketLoss is not 0
                if (hopStat.HasLostPackets) {
                    // The bar height is the hop's loss as a fraction of the LostPacketPc setting,
                    // times the plot height, capped at the plot height. It is 0 when loss graphing
                    // is off or the setting is 0 or less. Example: setting 20, loss 5 and plot 80
                    // give 20 pixels.
                    var lostPercentage = (!displaySettings.GraphPacketLoss || displaySettings.LostPacketPc <= 0) ? 0 : Math.Min (((double)hopStat.LostPacketPc / displaySettings.LostPacketPc) * graphSize.Height, graphSize.Height);
                    pathPacketLoss.Add (new MoveTo (x, 0));
                    pathPacketLoss.Add (new LineTo (x, lostPercentage));
                }
            }
            // All three paths use pointInSeconds as the pen width. The center lines are drawn first, then
            // loss, then latency, so the latency strokes end up on top.
            graphics.DrawPath (pathCenterLine, new Pen (DiskService.HideDevice (StreamLayout.childFilter), pointInSeconds), AddinCollection.keywordsInitialized);
            graphics.DrawPath (pathPacketLoss, new Pen (DiskService.HideDevice (StreamLayout.timerAvailable), pointInSeconds), AddinCollection.keywordsInitialized);
            graphics.DrawPath (pathLine, new Pen (DiskService.HideDevice (StreamLayout.managerList), pointInSeconds), AddinCollection.keywordsInitialized);
            graphics.RestoreState ();

        }
        /// <summary>
        /// Draws the comment markers.
        /// </summary>
        /// <param name="alertHops">Hop.</param>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        private void AddStub(ClientSet alertHops, ICanvas graphics, Size size)
        {
            // Origin at the left end of the bottom axis line (left margin, hop height minus bottom
            // margin).
            graphics.SaveState ();
            graphics.Translate (ThemeHandler.FunctionType, size.Height - ThemeHandler.keyEvent);

            // Each comment's date is turned into an x position by the hop. A triangle is drawn
            // with its apex on the axis and a 12-pixel-wide base 12 pixels below it. It is filled
            // and drawn with no pen.
            var comments = alertHops.AllocateFile (false);
            foreach (var comment in comments) {
                var markerPosn = alertHops.ConnectOutline (comment.Date);
                var path = new List<PathOp> ();
                path.Add (new MoveTo (markerPosn, 0));
                path.Add (new LineTo (markerPosn - 6, 12));
                path.Add (new LineTo (markerPosn + 6, 12));
                graphics.DrawPath (path, null, new SolidBrush (new Color (1.00, 0, 0, 0.6f)));
            }

            graphics.RestoreState ();
        }
        /// <summary>
        /// Draws the time axis tick marks and labels.
        /// </summary>
        /// <param name="alertHops">Hop.</param>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="graphSize">Graph size.</param>
        protected virtual void OrderStub(ClientSet alertHops, ICanvas graphics, Size size, Size graphSize)
        {
            graphics.SaveState ();
            // Uses the same origin as AddStub, on the bottom axis line.
            graphics.Translate (ThemeHandler.FunctionType, size.Height - ThemeHandler.keyEvent);

            // The hop's tick marks lay out their labels by measuring text through HideDevice,
            // within the plot width rounded down to an integer.
            var markers = alertHops.TickMarks.ExtractEditor(
                (arg) => this.HideDevice(graphics, ClientEditor.LabelFont, arg),
                (int)graphSize.Width);
            // The early return still calls RestoreState to pair with the SaveState above.
            if (markers.Count() == 0) {
                graphics.RestoreState ();
                return;
            }
            // Marker Path
            var path = new List<PathOp>();
            // Texts
            var maxMarkerTextSize = graphics.MeasureText (markers [0].Label, ClientEditor.LabelFont);
            var textHeight = maxMarkerTextSize.Size.Height;
            // Example: bottom margin 20 and text 15 give a spacing of about 1.67, so the labels
            // are placed at y ≈ 16.67.
            var textSpacing = (ThemeHandler.keyEvent - textHeight) / 3;
            var markerFill = new SolidBrush (DiskService.HideDevice (StreamLayout.uriID));
            foreach (var marker in markers) {
                // Path
                var x = marker.X + marker.MarkOffset;
                path.Add (new MoveTo (x, 0));
                path.Add (new LineTo (x, 5));
                // Text
                graphics.DrawText (marker.Label, new Rect (marker.X, textHeight + textSpacing, marker.Width, textHeight), ClientEditor.LabelFont, TextAlignment.Left, null, markerFill);
            }
            // Markers
            graphics.DrawPath (path, new Pen (DiskService.HideDevice (StreamLayout.fontInstance), 1), AddinCollection.keywordsInitialized);
            graphics.RestoreState ();
        }

        /// <summary>
        /// Draws the graph bounds and axes.
        /// </summary>
        /// <param name="alertHops">Hop.</param>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        protected virtual void DeployConfig(ClientSet alertHops, ICanvas graphics, Size size)
        {
            // ShowConfig calls this after the plot layers. Filling the side margins with the
            // graph-box colour hides any stroke that ran past the plot's left or right edge.
            graphics.SaveState ();

            // Graph Bounds
            graphics.FillRectangle (
                0,
                0,
                ThemeHandler.FunctionType,
                size.Height,
                DiskService.HideDevice (StreamLayout.containerSet));
            graphics.FillRectangle (
                size.Width - ThemeHandler.LoginMode,
                0,
                ThemeHandler.LoginMode,
                size.Height,
                DiskService.HideDevice (StreamLayout.containerSet));

            // A 1-pixel separator along the top of the hop's area.
            graphics.DrawLine (
                0.5,
                0.5,
                size.Width,
                0.5,
                Colors.LightGray,
                1);
            // The half-pixel shift keeps the 1-pixel axis lines sharp.
            graphics.Translate (0.5, 0.5);
            var path = new List<PathOp> ();
            // The left axis runs from the top margin down to halfway into the bottom margin. The
            // bottom axis starts halfway into the left margin and ends at the plot's right edge,
            // then turns down by half the bottom margin as a tick.
            path.Add (new MoveTo (ThemeHandler.FunctionType, ThemeHandler.ExportButton));
            path.Add (new LineTo (ThemeHandler.FunctionType, size.Height - ThemeHandler.keyEvent * 0.5));
            path.Add (new MoveTo (ThemeHandler.FunctionType * 0.5, size.Height - ThemeHandler.keyEvent));
            path.Add (new LineTo (size.Width - ThemeHandler.LoginMode, size.Height - ThemeHandler.keyEvent));
            path.Add (new LineTo (size.Width - ThemeHandler.LoginMode, size.Height - ThemeHandler.keyEvent * 0.5));
            graphics.DrawPath (path, new Pen (DiskService.HideDevice (StreamLayout.currentHandler), 1), AddinCollection.keywordsInitialized);

            graphics.RestoreState ();
        }
        /// <summary>
        /// Draws the hop label, the time label and the axis labels.
        /// </summary>
        /// <param name="alertHops">Hop.</param>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="unit">Maximum latency.</param>
        protected virtual void SearchStore(ClientSet alertHops, ICanvas graphics, Size size, float unit)
        {
            graphics.SaveState ();

            // Hop name
            var label = alertHops.Host.FullDisplayName;
            // The hop number part is added only for HopNumber above 0: two spaces, the localized
            // hop label, two spaces and the number.
            var hopString = alertHops.HopNumber <= 0 ? "" : "  " + LocalizationResources.Strings.TimeGraphHopLabel + "  " + alertHops.HopNumber;
            var hopLabel = label + hopString;
            TextMetrics size1 = graphics.MeasureText (hopLabel, ClientEditor.LabelFont);
            // The hop label sits 2 pixels from the left and just above the top margin's bottom.
            // The time label uses the same Y, right-aligned 2 pixels from the right edge.
            var hopLabelRect = new Rect (2, ThemeHandler.ExportButton - 2, size1.Width, size1.Size.Height);
            this.ReduceGroup (hopLabelRect);
            graphics.DrawText (hopLabel, hopLabelRect, ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush (DiskService.HideDevice (StreamLayout.addressPosition)));

            // Timed label
            // it would be nice if this lined up exactly with the graph, but it is resolution-dependent
            var timedLabelText = alertHops.GraphTimeLabel;
            TextMetrics size2 = graphics.MeasureText(timedLabelText, ClientEditor.LabelFont);
            var timedLabelRect = new Rect (size.Width - size2.Width - 2, ThemeHandler.ExportButton - 2, size2.Width, size2.Size.Height);
            this.ReduceGroup (timedLabelRect);
            graphics.DrawText (timedLabelText, timedLabelRect, ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush (DiskService.HideDevice (StreamLayout.addressPosition)));

            // YAT
            var maxLatency = Math.Ceiling(unit).ToString();
            TextMetrics size3 = graphics.MeasureText (maxLatency, ClientEditor.LabelFont);
            var YAT = new Point (Math.Round (ThemeHandler.FunctionType - size3.Width - 2), Math.Round (ThemeHandler.ExportButton + size3.Size.Height + 2));
            graphics.DrawText (maxLatency, YAT, ClientEditor.LabelFont, new SolidBrush (DiskService.HideDevice (StreamLayout.addressPosition)));

            // YABLat
            var YABLat = StreamEventArgs.HideDevice (1751);
			TextMetrics size4 = graphics.MeasureText (YABLat, ClientEditor.LabelFont);
			var YABLatPoint = new Point (Math.Round (ThemeHandler.FunctionType - size4.Width - 2), Math.Round (size.Height - ThemeHandler.keyEvent - 2));
			graphics.DrawText (YABLat, YABLatPoint, ClientEditor.LabelFont, new SolidBrush (DiskService.HideDevice (StreamLayout.addressPosition)));

			// YABPl%
            var YABPl = displaySettings.GraphPacketLoss ? displaySettings.LostPacketPc.ToString () : "" ;
            TextMetrics size5 = graphics.MeasureText (YABPl, ClientEditor.LabelFont);
            var YABPlPoint = new Point (Math.Round (size.Width - ThemeHandler.LoginMode + 2), Math.Round (ThemeHandler.ExportButton + size5.Size.Height + 2));
            graphics.DrawText (YABPl, YABPlPoint, ClientEditor.LabelFont, new SolidBrush (DiskService.HideDevice (StreamLayout.optionsInitialized)));

            // Units axis label.
            graphics.SaveState ();
            // Each axis label has a long form and a short form. If neither fits the space, the
            // label becomes empty.
            var label2 = Strings.TimeGraphLatencyAxisLabel;
            TextMetrics size6 = graphics.MeasureText (label2, ClientEditor.LabelFont);
            // The space for the latency label is the gap between the top value and the bottom
            // string. Example: YAT.Y 40, YABLatPoint.Y 150 and a value height of 15 give 93.
            var width = YABLatPoint.Y - YAT.Y - size3.Size.Height - 2;
            if (size6.Width > width) {
                label2 = Strings.TimeGraphLatencyAxisLabelShort;
                size6 = graphics.MeasureText (label2, ClientEditor.LabelFont);
                if (size6.Width > width) // if still doesn't fit then we should do without the label
                    label2 = string.Empty;
            }
            // Rotating by −90 around this point makes the label read bottom to top, centred on the
            // free space in the left margin.
            graphics.Translate (Math.Round (ThemeHandler.FunctionType - 2), Math.Round (YAT.Y + (width + 2) / 2 + size6.Width / 2));
            graphics.Rotate (-90);
            graphics.DrawText (label2, new Point (0, 0), ClientEditor.LabelFont, new SolidBrush (DiskService.HideDevice (StreamLayout.variableCache)));
            graphics.RestoreState ();

            // YABPl label.
            if (displaySettings.GraphPacketLoss) {
                graphics.SaveState ();
                var plabel = LocalizationResources.Strings.TimeGraphPacketLossLabel;
                TextMetrics plabelLabelSize = graphics.MeasureText (plabel, ClientEditor.LabelFont);
                // The space for this label is measured from below the top loss value down to the
                // bottom margin.
                var plabelWidth = size.Height - YABPlPoint.Y - ThemeHandler.keyEvent - size5.Size.Height;
                if (plabelLabelSize.Width > plabelWidth) {
                    plabel = LocalizationResources.Strings.TimeGraphPacketLossLabelShort;
                    TextMetrics shortplabelLabelSize = graphics.MeasureText (plabel, ClientEditor.LabelFont);
                    if (shortplabelLabelSize.Width > plabelWidth) {
                        plabel = string.Empty;
                    }
                }
                graphics.Translate (Math.Round (size.Width - ThemeHandler.LoginMode + 2), Math.Round (YAT.Y + (width + 2) / 2 - size6.Width / 2));
                graphics.Rotate (90);
                graphics.DrawText (plabel, new Point (0, 0), ClientEditor.LabelFont, new SolidBrush (DiskService.HideDevice (StreamLayout.queryAvailable)));
                graphics.RestoreState ();
            }
            // Pairs with the SaveState at the start. The two inner save/restore pairs handle only
            // the rotations.
            graphics.RestoreState ();
        }
        /// <summary>
        /// Highlights the focused time range.
        /// </summary>
        /// <param name="alertHops">Hop.</param>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        protected virtual void QuoteNode(ClientSet alertHops, ICanvas graphics, Size size)
        {
            // The focus range is highlighted only in the interaction mode that equals
            // ProcessTree.PathOptions.Change.
            if (alertHops.GraphTemporals.InteractionMode != ProcessTree.PathOptions.Change)
                return;
            // show view range start ticks as proportion of total view period
            double startTicksAsProportion = (double)((alertHops.ViewRightTime - alertHops.GraphTemporals.FocusLeftTime).Ticks) / (double)(alertHops.ViewPeriod.Ticks);
            double x1industry = Math.Round (size.Width - (size.Width * startTicksAsProportion));

            double viewProportionTicks = (double)((alertHops.ViewRightTime - alertHops.GraphTemporals.FocusRightTime).Ticks) / (double)(alertHops.ViewPeriod.Ticks);
            double x2industry = Math.Round (size.Width - (size.Width * viewProportionTicks));
            var pad = new Rect (x1industry, 0, x2industry - x1industry, size.Height);
            // Two translucent bands mark the focus range, one in the top margin and one starting
            // at the bottom axis. Both are ExportButton tall and one pixel wider than the range on
            // the left.
            graphics.DrawRectangle (x1industry - 1, 0, pad.Width + 1, ThemeHandler.ExportButton, null, new SolidBrush (DiskService.HideDevice (BuilderConverter.ConnectOutline (StreamEventArgs.HideDevice (1754), 0.22f))));
            graphics.DrawRectangle (x1industry - 1, size.Height - ThemeHandler.keyEvent, pad.Width + 1, ThemeHandler.ExportButton, null, new SolidBrush (DiskService.HideDevice (BuilderConverter.ConnectOutline (StreamEventArgs.HideDevice (1754), 0.22f))));
            var path = new List<PathOp> ();
            // Dashed vertical edges with 5-pixel dashes run between the margins, half a pixel
            // inside each boundary. The method never translates, so it needs no SaveState.
            this.JoinBookmark (path, new Point (x1industry + 0.5, ThemeHandler.ExportButton), new Point (x1industry + 0.5, size.Height - ThemeHandler.keyEvent), 5);
            this.JoinBookmark (path, new Point (x2industry - 0.5, ThemeHandler.ExportButton), new Point (x2industry - 0.5, size.Height - ThemeHandler.keyEvent), 5);
            graphics.DrawPath (path, new Pen (DiskService.HideDevice (BuilderConverter.ConnectOutline (StreamEventArgs.HideDevice (1754), 0.3f)), 2), AddinCollection.keywordsInitialized);

        }
		/// <summary>
		/// Measures the graph margins.
		/// </summary>
		/// <param name="graphics">Graphics.</param>
		public void ViewConfig(ICanvas graphics)
        {
            // Top and bottom margins are 1.25 times the height of the same sample string, rounded
            // up. Example: height 15 gives 18.75, which becomes 19. Because the two are equal, the
            // mirroring in OrderXmlFile lines up with the plot.
            ThemeHandler.ExportButton = Math.Ceiling (graphics.MeasureText (StreamEventArgs.HideDevice (1767), ClientEditor.LabelFont).Size.Height * 1.25);
            // The left margin is the width of one sample string plus 6. The right margin is the
            // width of another plus 2. Both are rounded up.
            ThemeHandler.FunctionType = Math.Ceiling (graphics.MeasureText (StreamEventArgs.HideDevice (1776), ClientEditor.LabelFont).Width + 6);
            ThemeHandler.keyEvent = Math.Ceiling (graphics.MeasureText (StreamEventArgs.HideDevice (1767), ClientEditor.LabelFont).Size.Height * 1.25);
            ThemeHandler.LoginMode = Math.Ceiling (graphics.MeasureText (StreamEventArgs.HideDevice (1785), ClientEditor.LabelFont).Width + 2);
        }
        /// <summary>
        /// Draws a hop's time graph.
        /// </summary>
        /// <param name="alertHops">Hop.</param>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        public void ShowConfig(ClientSet alertHops, ICanvas graphics, Size size)
        {
            // The margins are measured on every call, so the plot size always reflects the
            // canvas's fonts.
            ViewConfig (graphics);
            // requested width (between L and R axis)
            var graphSize = new Size (Math.Max (1, size.Width - ThemeHandler.FunctionType - ThemeHandler.LoginMode), Math.Max (1, size.Height - ThemeHandler.ExportButton - ThemeHandler.keyEvent));

            // Actual number of buckets is one more than than this, because we need 0 - 1st inclusive.
            int oldValue = alertHops.PlotPointCount;
            // The hop's plot point count is set to the plot width in pixels while its data is
            // gathered and drawn, then put back to its earlier value at the end.
            alertHops.PlotPointCount = (int)Math.Round (graphSize.Width);
            double pointInSeconds = 1;
            // The gap between ViewRightTime and the time returned for it with TicksPerPoint,
            // counted in points and floored. With pointInSeconds fixed at 1, the multiply and
            // divide around Floor have no effect.
            double x1industry = ((double)(Utils.ProjectEventArgsStubResolver.JoinBookmark (alertHops.ViewRightTime, alertHops.TicksPerPoint) - alertHops.ViewRightTime).Ticks / alertHops.TicksPerPoint) / pointInSeconds;
            x1industry *= pointInSeconds; x1industry = Math.Floor (x1industry); x1industry /= pointInSeconds;
            // The bucket stats and the maximum latency (unit) are read before CleanMemory(true) is
            // called. Later layers use these values rather than reading the hop again.
            DeviceInfo[] hopStats = alertHops.ReplaceDockingPane();
            float unit = alertHops.PrintIcon();
            alertHops.CleanMemory (true);

            // Order matters: bands first, then grid, plot, focus highlight, comment markers and
            // ticks. Then come the margin fills and axes, which hide side spill, and finally the
            // labels on top of everything.
            this.OrderXmlFile(alertHops, graphics, size, graphSize, unit);
            this.HideProcess(alertHops, graphics, size, graphSize, pointInSeconds, x1industry);
            this.CopyPage(alertHops, graphics, size, graphSize, pointInSeconds, x1industry, hopStats, unit);
            this.QuoteNode(alertHops, graphics, size);
            this.AddStub(alertHops, graphics, size);
            this.OrderStub(alertHops, graphics, size, graphSize);
            this.DeployConfig(alertHops, graphics, size);
            this.SearchStore(alertHops, graphics, size, unit);

            alertHops.PlotPointCount = oldValue;
        }
        #endregion

        #region-[Header Editor Area]
        /// <summary>
        /// The height of a table row.
        /// <para>Derived classes can override the row height by overriding this method.</para>
        /// </summary>
        protected virtual double ExtractMethod() => 22;
        /// <summary>
        /// Draws the column header background and grid lines.
        /// </summary>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="columnDisplayStates">Column display states.</param>
        protected virtual void ReduceFunction(ICanvas graphics, Size size, IEnumerable<ImageContext> columnDisplayStates)
        {
            // White box for the graph.
            graphics.DrawRectangle(new Rect(size), null, new SolidBrush(Colors.White));
            // Horizontal lines at the top and bottom edges, at half-pixel positions. Vertical
            // separators are drawn at each column's left edge, inset 2 pixels at both ends, with
            // none after the last column.
            var gridLinesPath = new List<PathOp>();
            gridLinesPath.Add(new MoveTo (0, .5));
            gridLinesPath.Add (new LineTo (size.Width, .5));
            gridLinesPath.Add (new MoveTo (0, size.Height - .5));
            gridLinesPath.Add (new LineTo (size.Width, size.Height - .5));
            double colX = 0;
            foreach (var cds in columnDisplayStates) {
                gridLinesPath.Add (new MoveTo (colX, 2));
                gridLinesPath.Add (new LineTo (colX, size.Height - 2));
                colX += cds.DisplayState.Width;
            }
            graphics.DrawPath (gridLinesPath, new Pen (Colors.LightGray, 1), AddinCollection.keywordsInitialized);
        }
        /// <summary>
        /// Draws the header of a column: its caption, aligned as its cells; the graph column also
        /// shows the route's maximum latency at its right edge.
        /// </summary>
        protected virtual void ConnectOutline(ICanvas graphics, Size size, ImageContext cds, float maxRouteLatency)
        {
            // pad is the height of a sample string. Text starts one pad plus a third of the
            // remaining row height down. Example: row 22 and pad 15 give 15 + 7/3 ≈ 17.33.
            var pad = graphics.MeasureText (StreamEventArgs.HideDevice (1792), ClientEditor.LabelFont).Size.Height;
            var y = pad + (size.Height - pad) / 3;
            var caption = cds.Definition.Caption ?? "";
            var width = graphics.MeasureText (caption, ClientEditor.LabelFont).Width;
            var align = cds.Definition.Align;
            // The column's Align value picks the position: keywordsInitialized is left-aligned
            // with a pad/2 margin, logID is right-aligned with the same margin, and any other
            // value is centred.
            var x = align == DockingPaneToken.keywordsInitialized ? pad / 2 : align == DockingPaneToken.logID ? size.Width - width - pad / 2 : (size.Width - width) / 2;
            graphics.DrawText (caption, new Rect (x, y, width, pad), ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush (Colors.Black));
            // Only the latency graph column, the one for which NodeSet.HideDevice returns
            // non-null, also shows the route's maximum latency right-aligned.
            if (NodeSet.HideDevice (cds.Definition) != null) {
                var max = ToolbarToken.HideDevice (maxRouteLatency, StreamEventArgs.HideDevice (1744));
                var maxWidth = graphics.MeasureText (max, ClientEditor.LabelFont).Width;
                graphics.DrawText (max, new Rect (size.Width - maxWidth - pad / 2, y, maxWidth, pad), ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush (Colors.Black));
            }
        }
        /// <summary>
        /// Draws the background of a table row.
        /// </summary>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="hopStatosCount">Row index.</param>
        /// <param name="Command">Row count.</param>
        protected virtual void UpdateAction(ICanvas graphics, Size size, int hopStatosCount, int Command)
        {
            // White box for the graph.
            graphics.DrawRectangle(new Rect(size), null, new SolidBrush(Colors.White));
            // Draw the grid lines just after the white background.
            if (hopStatosCount == Command - 1) {
                // Only the last row draws its bottom line, half a pixel below its bottom edge. The
                // other rows rely on the next row's background stopping at the line.
                graphics.DrawLine (0, size.Height + .5, size.Width, size.Height + .5, Colors.LightGray, 1);
            }
        }
        /// <summary>
        /// Draws the text of a column for a hop.
        /// </summary>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="project">Hop.</param>
        /// <param name="cds">Cds.</param>
        protected virtual void PrintIcon(ICanvas graphics, Size size, StreamList project, ImageContext cds)
        {
            // The cell text comes from the column definition for this hop.
            var columnId = cds.Definition.JoinBookmark(project);
            var align = cds.Definition.Align;
            var pad = graphics.MeasureText (StreamEventArgs.HideDevice (1792), ClientEditor.LabelFont).Size.Height;
            Size textSize;
            // For the column named exactly "Host" (case-sensitive here), one trailing character is
            // dropped at a time until text width plus pad fits the column or the text is empty.
            // Example: width 100 and pad 15 stop when the text is 85 wide or less.
            while (true) {
                textSize = graphics.MeasureText (columnId, ClientEditor.LabelFont).Size;
                if (cds.Definition.Name == "Host" && textSize.Width + pad > size.Width && columnId.Length > 0)
                    columnId = columnId.Substring (0, columnId.Length - 1);
                else
                    break;
            }
            var y = pad + (size.Height - pad) / 3;
            // Horizonal Alignment
            double x;
            if (align == DockingPaneToken.keywordsInitialized)
                x = pad / 2;
            else if (align == DockingPaneToken.logID)
                x = size.Width - textSize.Width - pad / 2;
            else
                x = (size.Width - textSize.Width) / 2;
            // The x comes from the final, possibly shortened, measurement. The rectangle is the
            // whole cell size from that x.
            graphics.DrawText (columnId, new Rect (x, y, size.Width, size.Height), ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush (Colors.Black));
        }
        /// <summary>
        /// Draws the closing summary row.
        /// </summary>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="hopStat">Hop stat.</param>
        /// <param name="columnDisplayStates">Column display states.</param>
        protected virtual void ReplaceDisk(ICanvas graphics, Size size, StreamList hopStat, IEnumerable<ImageContext> columnDisplayStates)
        {
            // Fills the row with the same colour CheckDirectory uses for the canvas background.
            graphics.FillRectangle (new Rect (size), new SolidBrush (DiskService.HideDevice (StreamLayout.windowID)));
            var pad = graphics.MeasureText (StreamEventArgs.HideDevice (1792), ClientEditor.LabelFont).Size.Height;
            var y = pad + (size.Height - pad) / 3;
            double x = 0;
            // x advances by every column's display width, matched or not, so each drawn item lines
            // up with its column. Column names are compared ignoring case.
            foreach (var cds in columnDisplayStates) {
                if (cds.Definition.Name.Equals("Host", StringComparison.OrdinalIgnoreCase)) {
                    // "XXXX round trip samples" text
                    var str = Strings.TraceGraphRoundTrip;
                    var roundTrips = graphics.MeasureText (str, ClientEditor.LabelFont);
                    var roundTripsX = x + cds.DisplayState.Width - roundTrips.Width - pad;
                    var roundTriprect = new Rect (roundTripsX, y, roundTrips.Width, pad);
                    graphics.DrawText (str, roundTriprect, ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush (Colors.Black));
                } else if (cds.Definition.Name.Equals("StartedAt", StringComparison.OrdinalIgnoreCase)) {
                    // Time of start of data on the right
                    var str = grap.GraphTemporals.OrderStub (hopStat.Collector.FirstStartedAt);
                    var dataSince = graphics.MeasureText(str, ClientEditor.LabelFont);
                    if (dataSince.Width <= cds.DisplayState.Width) {
                        var x2 = x + cds.DisplayState.Width - dataSince.Width - pad;
                        var sinceRect = new Rect(x2, y, dataSince.Width, pad);
                        graphics.DrawText(str, sinceRect, ClientEditor.LabelFont, TextAlignment.Left, null, new SolidBrush(Colors.Black.WithAlpha(0.65)));
                    }
                } else if (cds.Definition.Name.Equals("Device", StringComparison.OrdinalIgnoreCase)) {
                    graphics.SaveState ();
                    try {
                        graphics.Translate (x, 0);
                        this.PrintIcon (graphics, new Size (cds.DisplayState.Width, size.Height), hopStat, cds);
                    } finally {
                        graphics.RestoreState ();
                    }
                } else if (cds.Definition.Name.Equals("Thru", StringComparison.OrdinalIgnoreCase)) {
                    graphics.SaveState ();
                    try {
                        graphics.Translate (x, 0);
                        // The Thru cell is sized from its definition's EnableEditor width, while
                        // Device uses the column's display width.
                        this.PrintIcon (graphics, new Size (cds.Definition.EnableEditor, size.Height), hopStat, cds);

                    } finally {
                        graphics.RestoreState ();
                    }
                }
                x += cds.DisplayState.Width;
            }
        }
        /// <summary>
        /// Calculates the end point of a line.
        /// </summary>
        /// <param name="x1industry">X1industry.</param>
        /// <param name="y0">The y0 coordinate.</param>
        /// <param name="x0">The x0 coordinate.</param>
        /// <param name="y1industry">Y1industry.</param>
        /// <param name="radius">Radius.</param>
        /// <param name="calculatedX">Calculated x.</param>
        /// <param name="calculatedY">Calculated y.</param>
        private static void DisposeLine(double x1industry, double y0, double x0, double y1industry, double radius, out double calculatedX, out double calculatedY)
        {
            // Calculate the angle of the line.
            var theta = Math.Atan2(y1industry - y0, x0 - x1industry);
            // Calculate the delta for Point B
            var ox = radius * Math.Cos(theta);		// calculate delta of circle edge
            var oy = radius * Math.Sin(theta);		// calculate delta of circle edge
                                                    // Offset the point.
            calculatedX = x1industry + ox;
            calculatedY = y0 + oy;
        }
        /// <summary>
        /// Draws the latency graph column.
        /// </summary>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="hopStats">Hop stats.</param>
        /// <param name="graphHeight">Graph height.</param>
        /// <param name="maximumLatency">Maximum latency.</param>
        /// <param name="timelineGraph">If set to <c>true</c> timeline graph.</param>
        protected virtual void NavigateTreeNode(ICanvas graphics, Size size, List<StreamList> hopStats, double graphHeight, double maximumLatency, bool timelineGraph)
        {
            // When timelineGraph is true (CheckSymbol passes ZeroSamplesInSet), only a plain fill
            // is drawn. Otherwise critical and warn bands grow from the left, with width threshold
            // / maximum × column width, capped at the column width. Example: width 300, maximum
            // 200 and warn 50 give 75.
            if (timelineGraph) {
                graphics.FillRectangle (new Rect (size), new SolidBrush (DiskService.HideDevice (StreamLayout.childFilter)));
            } else {
                graphics.FillRectangle (new Rect (size), new SolidBrush (DiskService.HideDevice (StreamLayout.idLength)));
                // Latency background
                graphics.FillRectangle (new Rect (0, 0, Math.Min (displaySettings.LatencyLevelCritical / maximumLatency * size.Width, size.Width), size.Height), new SolidBrush (DiskService.HideDevice (StreamLayout.versionCount)));
                graphics.FillRectangle (new Rect (0, 0, Math.Min (displaySettings.LatencyLevelWarn / maximumLatency * size.Width, size.Width), size.Height), new SolidBrush (DiskService.HideDevice (StreamLayout.currentAddress)));
            }
            // All lines are drawn on the mid-pixel for sharpness.
            var halfGraphHeight = graphHeight / 2.0;
            // Packet loss markers
            var plotCornerRadius = 0.4f;
            // The circle radius is 0.2 of the row height. A 22-pixel row gives 4.4, a diameter of
            // 8.8, and a hollowing of round(8.8 × 0.8 / 2) = 4.
            var plotRadius = graphHeight * plotCornerRadius / 2.0;
            var plotRadiusDouble = plotRadius * 2;
            var plotCenterHollowing = Math.Round(plotRadiusDouble * (1 - 0.2f) / 2.0);
            // Graph area
            var graphArea = size.Width - plotRadiusDouble;
            // List for lines
            var averageJitterPath = new List<PathOp>();
            var averageLatencyOuterCirclePath = new List<PathOp>();
            // list for circles
            var averageCircleList = new List<Point>();

            // Prepare graphics
            graphics.SaveState ();
            // Shifts everything right by the rounded radius. Values are scaled to the width minus
            // one diameter, so a zero-latency circle and a maximum-latency circle both stay inside
            // the column.
            graphics.Translate (Math.Round (plotRadius), 0);

            // Draw graph
            for (var i = 0; i < hopStats.Count; i++) {
                // Get hop stat
                var sh = hopStats [i];
                // Get line height
                double lineHeight = Math.Round (graphHeight * i + halfGraphHeight) - 0.5; // The magic 0.5 to put the line in the middle of the pixel.
                // Min/Max/
                if (!timelineGraph) {
                    // Packet loss marker
                    if (sh.ShouldDrawPacketLoss) {
                        // The loss bar starts at the column's left edge, because
                        // −round(plotRadius) cancels the shift. Its width is the loss fraction of
                        // the LostPacketPc setting, capped at the column width. Example: setting
                        // 20 and loss 10 give half the width.
                        double lostPercentage = (!displaySettings.GraphPacketLoss || displaySettings.LostPacketPc <= 0)? 0 :  ((double)sh.PacketLoss) / displaySettings.LostPacketPc;
                        var endX = Math.Min(lostPercentage * size.Width, size.Width);
                        var packetLossRect = new Rect (-Math.Round (plotRadius), graphHeight * i, endX, graphHeight);
                        // Shrinking by 2.5 at top and bottom makes the bar 17 pixels tall in a
                        // 22-pixel row.
                        packetLossRect.Inflate (0, -2.5);
                        graphics.FillRectangle (packetLossRect, DiskService.HideDevice (StreamLayout.lastReason));
						packetLossRect.Inflate(-1, -1);
						// After the 1-pixel inset, width and height are held to at least 0.1, so
						// the outline rectangle never has a zero or negative size.
						var packetLossRectSafe = new Rect(packetLossRect.X, packetLossRect.Y, Math.Max(0.1, packetLossRect.Width), Math.Max(0.1, packetLossRect.Height));
						graphics.StrokeRectangle(packetLossRectSafe, DiskService.HideDevice(StreamLayout.lockMap), 1);
					}
                }
                // Max/Min line
                if (displaySettings.DrawLineToShowMinMaxRange) {
                    // Skips the range when either end is NaN or both are 0. Otherwise it draws end
                    // ticks of ±plotCenterHollowing at minimum and maximum, joined by a line
                    // through the row centre.
                    if (!float.IsNaN (sh.Minimum) &&
                        !float.IsNaN (sh.Maximum) &&
                        (sh.Minimum != 0 || sh.Maximum != 0)) {
                        var startX = Math.Round ((size.Width - plotRadiusDouble) * (sh.Minimum / maximumLatency));
                        averageJitterPath.Add (new MoveTo (startX, lineHeight - plotCenterHollowing));
                        averageJitterPath.Add (new LineTo (startX, lineHeight + plotCenterHollowing));
                        var finitX = Math.Round ((size.Width - plotRadiusDouble) * (sh.Maximum / maximumLatency));
                        averageJitterPath.Add (new MoveTo (finitX, lineHeight - plotCenterHollowing));
                        averageJitterPath.Add (new LineTo (finitX, lineHeight + plotCenterHollowing));
                        averageJitterPath.Add (new MoveTo (startX, lineHeight));
                        averageJitterPath.Add (new LineTo (finitX, lineHeight));
                    }
                }
                // Average Circle
                if (!float.IsNaN (sh.Average)) {
                    // Each non-NaN average is drawn as a circle outline, and its centre is kept
                    // for the joining lines below.
                    var averageCirclePoint = new Point ((size.Width - plotRadiusDouble) * (sh.Average / maximumLatency), lineHeight);
                    averageCircleList.Add (averageCirclePoint);
                    graphics.DrawEllipse (averageCirclePoint.X - plotRadius, averageCirclePoint.Y - plotRadius, plotRadiusDouble, plotRadiusDouble, new Pen (DiskService.HideDevice (StreamLayout.lockEnabled), 1), AddinCollection.keywordsInitialized);
                }
                // Last Average X
                if (!float.IsNaN (sh.LastLatency)) {
                    // The last latency is drawn as an X cross filling a square the size of the
                    // circle, centred on its scaled value.
                    var lastAverageX = (size.Width - plotRadiusDouble) * (sh.LastLatency / maximumLatency) - plotRadius;
                    var lastAverageY = lineHeight - plotRadius;
                    var lastAverageX2 = lastAverageX + plotRadiusDouble;
                    var lastAverageY2 = lastAverageY + plotRadiusDouble;
                    averageLatencyOuterCirclePath.Add (new MoveTo (lastAverageX, lastAverageY));
                    averageLatencyOuterCirclePath.Add (new LineTo (lastAverageX2, lastAverageY2));
                    averageLatencyOuterCirclePath.Add (new MoveTo  (lastAverageX2, lastAverageY));
					averageLatencyOuterCirclePath.Add(new LineTo(lastAverageX, lastAverageY2));
				}
			}
			// Range lines and crosses for all rows are stroked once each, after the loop.
			graphics.DrawPath (averageJitterPath, new Pen (DiskService.HideDevice (StreamLayout.nextOutput), 1), AddinCollection.keywordsInitialized);
			graphics.DrawPath (averageLatencyOuterCirclePath, new Pen (DiskService.HideDevice (StreamLayout.filterDisposed), 1), AddinCollection.keywordsInitialized);

			// Second loop to draw a line between the points.

			if (averageCircleList.Count > 1) {
                // Points joining lines
                var averageLatencyInnerCirclePath = new List<PathOp> ();
                // Consecutive kept averages are joined. Rows with a NaN average add no point, so
                // the line runs straight between the rows on either side.
                for (var i = 0; i < averageCircleList.Count - 1 ; i++) {
                    var fromPoint = averageCircleList [i];
                    var toPoint = averageCircleList [i + 1];

                    double cx0, cy0;
                    // Each line is cut at both circle edges, so it runs from rim to rim and never
                    // crosses a circle's inside.
                    DisposeLine (fromPoint.X, fromPoint.Y, toPoint.X, toPoint.Y, plotRadius, out cx0, out cy0);
					averageLatencyInnerCirclePath.Add (new MoveTo (cx0, cy0));
					DisposeLine (toPoint.X, toPoint.Y, fromPoint.X, fromPoint.Y, plotRadius, out cx0, out cy0);
					averageLatencyInnerCirclePath.Add(new LineTo(cx0, cy0));
                }

                // Lines between averages
                graphics.DrawPath (averageLatencyInnerCirclePath, new Pen (DiskService.HideDevice (StreamLayout.lockEnabled), 1), AddinCollection.keywordsInitialized);
            }

            graphics.RestoreState ();
        }
        /// <summary>
        /// Draws the hop table.
        /// </summary>
        /// <param name="graphics">Graphics.</param>
        /// <param name="size">Size.</param>
        /// <param name="plotSettings">Plot settings.</param>
        /// <param name="columnDisplayStates">Column display states.</param>
        public void CheckSymbol(ICanvas graphics, Size size, AssemblySettings plotSettings, CommandList columnDisplayStates)
        {
            // The rows drawn here come from grap.GetRows. The reserved height in
            // RebuildDockingPane uses grap.RowCount.
            List<StreamList> hopStats = this.grap.GetRows();
            var graphHeight = this.ExtractMethod();
            var givens = new List<ImageContext>();

            // Saved display states take priority: hidden ones and negative indexes are skipped,
            // the rest are sorted by Index, and each is matched to the plot setting with the same
            // name.
            if (columnDisplayStates != null) {
                // Use the shown column display states in their order, each with the column of the same name.
                foreach (var columnDisplayState in columnDisplayStates.Where(cds => !cds.Hidden && cds.Index >= 0).OrderBy(cds => cds.Index)){
                    givens.Add(new ImageContext
                    {
                        Definition = plotSettings.FirstOrDefault(c => c.Name == columnDisplayState.ColDefName),
                        DisplayState = columnDisplayState
                    });
                }
            } else {
                // Process the plot settings columns specifically
                List<ConnectionAttribute> columns = plotSettings.Where(c => c.Visible).ToList();
                for(int i = 0; i < columns.Count; i++){
                    var column = columns[i];
                    givens.Add(new ImageContext
                    {
                        Definition = column,
                        DisplayState = new Seldevel.ViewModel.ColumnDisplayState
                        {
                            ColDefName = column.Name,
                            Index = i,
                            Width = column.EnableEditor
                        }
                    });
                }

                // Leftover width is shared equally among columns whose SizeAbility is above 0.
                // Example: 800 wide with columns summing to 500 and two flexible columns gives 150
                // more each. A negative leftover shrinks them.
                var fillWidth = size.Width - givens.Sum(cds => cds.DisplayState.Width);
                var num = givens.Count(cds => cds.Definition.SizeAbility > 0);
                var width = fillWidth / num;
                foreach (var column in givens.Where(cds => cds.Definition.SizeAbility > 0)){                    
                    column.DisplayState.Width += width;
                }               
            }

            // Background
            ReduceFunction(graphics, new Size (size.Width, graphHeight), givens);
            // Stat rows
            for (var i = 0; i < hopStats.Count; i++) {
                graphics.SaveState();
                graphics.Translate (0, (i + 1) * graphHeight);
                UpdateAction(graphics, new Size(size.Width, graphHeight), i, hopStats.Count);
                graphics.RestoreState();
            }
            // All columns other than the graph.
            double x = 0;
            // Headers are drawn left to right, each at its running x and clipped to nothing; x
            // grows by each display width.
            foreach (var cds in givens) {
                graphics.SaveState ();
                try {
                    var columnSize = new Size (cds.DisplayState.Width, graphHeight);
                    graphics.Translate (x, 0);
                    // Draw the column.
                    this.ConnectOutline (graphics, columnSize, cds, grap.MaxRouteLatency);
                } finally {
                    graphics.RestoreState ();
                }
                x += cds.DisplayState.Width;
            }

            x = 0;
            ImageContext hostColumn = null;
            double hostX = 0;
            for (var i = 0; i < hopStats.Count; i++) {
                x = 0;
                foreach (var cds in givens) {
                    // The graph column is drawn after the loop, over all rows at once,
                    // and only the last such column is remembered.
                    if (NodeSet.HideDevice(cds.Definition) != null) {
                        hostColumn = cds;
                        hostX = x;
                        x += cds.DisplayState.Width;
                        continue;
                    }
                    graphics.SaveState ();
                    try {
                        var columnSize = new Size (cds.DisplayState.Width, graphHeight);
                        graphics.Translate (x, (i + 1) * graphHeight);
                        // Columns for which ActivatorConverter.HideDevice returns non-null are
                        // shifted right 3 pixels and made 3 narrower.
                        if (ActivatorConverter.HideDevice (cds.Definition) != null) {
                            // Colored mark behind the hop number.
                            graphics.Translate (3, 0);
                            columnSize.Width = columnSize.Width - 3;
                            // Avg
                            if (hopStats [i].Average >= 0) {
                                // The mark is drawn only for hops with an average of 0 or more, a
                                // non-empty host and at least one packet. Its colour is picked by
                                // comparing the average with warn, then critical.
                                if (!hopStats[i].Host.IsEmpty() && hopStats [i].TotalPacketCount > 0) {
                                    var columnData = hopStats [i].Average;
                                    var qualityColor = Colors.Clear;
                                    if (columnData < displaySettings.LatencyLevelWarn) {
                                        qualityColor = DiskService.HideDevice (StreamLayout.keywordsInitialized);
                                    } else if (columnData < displaySettings.LatencyLevelCritical) {
                                        qualityColor = DiskService.HideDevice (StreamLayout.currentData);
                                    } else {
                                        qualityColor = DiskService.HideDevice (StreamLayout.logID);
                                    }
                                    var textSize = graphics.MeasureText (StreamEventArgs.HideDevice (1751), ClientEditor.LabelFont);
                                    var textWidth = textSize.Width;
                                    var hopLetterSize = graphics.MeasureText (hopStats [i].Hop.ToString (), ClientEditor.LabelFont);
                                    var hopLetterWidth = hopLetterSize.Width;
                                    // The mark is a circle with diameter row height − 2. If the
                                    // hop number is wider than a reference string, a rectangle and
                                    // a second circle stretch it by the difference. Example: row
                                    // 22, hop text 20 and reference 12 give a rectangle from 10
                                    // and 8 wide, and a second circle at 8.
                                    graphics.DrawEllipse (new Rect (0, 1, graphHeight - 2, graphHeight - 2), null, new SolidBrush (qualityColor));
                                    if (hopLetterWidth > textWidth) {
                                        graphics.DrawRectangle ((graphHeight - 2) / 2, 1, hopLetterWidth - textWidth, graphHeight - 2, null, new SolidBrush (qualityColor));
                                        graphics.DrawEllipse (new Rect (hopLetterWidth - textWidth, 1, graphHeight - 2, graphHeight - 2), null, new SolidBrush (qualityColor));
                                    }
                                }
                            }
                        }
                        this.PrintIcon (graphics, columnSize, hopStats [i], cds);
                    } finally {
                        graphics.RestoreState ();
                    }
                    x += cds.DisplayState.Width;
                }
            }
            // The summary row sits right after the last hop row, moved down 1 pixel and made 1
            // pixel shorter, so it starts below the line UpdateAction draws under the last row. It
            // uses the last hop's data.
            if (grap.FinalDestinationReached) {
                graphics.SaveState ();
                try {
                    graphics.Translate (0, (hopStats.Count + 1) * graphHeight + 1);
                    StreamList lastHop = hopStats.Last ();
                    this.ReplaceDisk (graphics, new Size (size.Width, graphHeight - 1), lastHop, givens);
                } finally {
                    graphics.RestoreState ();
                }
            }
            // The graph column last
            if (hostColumn != null) {
                graphics.SaveState ();
                try {
                    graphics.Translate (hostX, graphHeight);
                    var columnSize = new Size (hostColumn.DisplayState.Width, graphHeight * hopStats.Count);
                    this.NavigateTreeNode (graphics, columnSize, hopStats, graphHeight, grap.MaxRouteLatency, grap.ZeroSamplesInSet);
                } finally {
                    graphics.RestoreState ();
                }
            }
        }
        /// <summary>
        /// Image context.
        /// </summary>
        protected class ImageContext
        {
            /// <summary>
            /// Gets or sets the definition.
            /// </summary>
            /// <value>The definition.</value>
            public ConnectionAttribute Definition { get; set; }
            /// <summary>
            /// Gets or sets the display state.
            /// </summary>
            /// <value>The display state.</value>
            public Seldevel.ViewModel.ColumnDisplayState DisplayState { get; set; }
        }


		/// <summary>
		/// CheckDirectory calls this once with the final width and total height. All later drawing
		/// goes onto the canvas it returns.
		/// </summary>
		public delegate ICanvas ToolboxManager(double width, double height);

		#endregion

	}
}
