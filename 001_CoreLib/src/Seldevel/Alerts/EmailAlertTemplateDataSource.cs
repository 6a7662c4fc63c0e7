/*
 * Extends the alert template data with a HistoryData block for email, rendered as HTML or plain
 * text. The constructor takes the condition type and a time window from the condition config, and
 * Create copies the base template values onto a new instance. Each read of HistoryData calls
 * BuildDataSource. It takes the collector's last sample and that sample's route hosts, fetches
 * recent traces, and turns them into rows with one latency per current-route hop. The renderer
 * then adds the previous route when the alert's condition is a RouteChangedCondition. The HTML
 * path writes styles, an opening div, the route tables and the trace table, in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using CoreLib;
using Utils;
using Seldevel.Alerts.Conditions;
using Seldevel.Controller;
using Seldevel.Model;

namespace Seldevel.Alerts
{
    public class EmailAlertTemplateDataSource : AlertTemplateDataSource
    {
        /// <summary>
        /// Values gathered by BuildDataSource for one render; PreviousRoute is filled in afterwards
        /// by the renderer, not by BuildDataSource.
        /// </summary>
        private struct HistoryDataSet
        {
            public ImageInfo PreviousRoute;

            public DirectorySet Collector;

            public OutlineSerializer LastSample;

            public RouteHosts RouteHosts;

            public List<TraceForDisplay> TracesForDisplay;
        }

        public EmailAlertTemplateDataSource(AlertConditionConfig alertConditionConfig) : base()
        {
            AlertConditionType = alertConditionConfig.ConditionType;

            // ConfigData must not be null because it is indexed directly, and a missing "Seconds"
            // entry falls back to 3600.
            var configSeconds = 3600; // default to an hour if not found in the config
            if (alertConditionConfig.ConfigData["Seconds"] != null)
            {
                // The token's text is parsed with int.Parse, so a value that is not an integer
                // throws FormatException here.
                configSeconds = int.Parse(alertConditionConfig.ConfigData["Seconds"].ToString());
            }

            // For route-changed conditions this is a window in seconds; for other condition types
            // it is passed unchanged to DeployMethod.
            AlertConditionQuantity = configSeconds;
        }

        /// <summary>
        /// Copies the alert action, collector, host and alert name from the given source and sets
        /// IsHtml to true. An instance built with the constructor alone keeps IsHtml false and
        /// renders text.
        /// </summary>
        public static EmailAlertTemplateDataSource Create(AlertTemplateDataSource defaultSource, AlertConditionConfig alertConditionConfig)
        {
            return new EmailAlertTemplateDataSource(alertConditionConfig)
            {
                AlertAction = defaultSource.AlertAction,
                Collector = defaultSource.Collector,
                Host = defaultSource.Host,
                AlertName = defaultSource.AlertName,
                IsHtml = true
            };
        }

        public bool IsHtml { get; set; }

        public string AlertConditionType { get; }

        public int AlertConditionQuantity { get; }

        public string HistoryData
        {
            get
            {
                // Each read rebuilds the data set, so the collector is queried again on every
                // access.
                return IsHtml ? HtmlHistoryData() : TextHistoryData();
            }
        }

        private string HtmlHistoryData()
        {
            var toReturn = new StringBuilder();

            var dataset = BuildDataSource();
            // AlertAction and its Alert must be set before HistoryData is read, because the
            // condition is reached through them.
            if (AlertAction.Alert.Condition is RouteChangedCondition routeChangedCondition)
            {
                dataset.PreviousRoute = routeChangedCondition.PreviousRoute;
            }

            // Order matters: the style block and the opening div come first, then the route
            // tables, then the traces.
            AddHtmlTableStyles(ref toReturn);
            AddHtmlHeader(ref toReturn);
            AddHtmlRouteTable(ref toReturn, dataset);
            AddHtmlTraceData(ref toReturn, dataset);

            return toReturn.ToString();
        }

        private string TextHistoryData()
        {
            var toReturn = new StringBuilder();

            var dataset = BuildDataSource();
            // The as cast gives null for other condition types, which skips the previous-route
            // section below.
            var routeChangedCondition = AlertAction.Alert.Condition as RouteChangedCondition;

            toReturn.AppendLine("Current Route");

            if (dataset.RouteHosts != null)
            {
                foreach (var host in dataset.RouteHosts)
                {
                    // Columns are fixed-width. The hop number is padded to 4, the IP to 16, then
                    // the host name follows; a hop of 12 becomes "12" plus two spaces.
                    toReturn.Append(host.Key.ToString().PadRight(4, ' '));
                    toReturn.Append(host.Value.IPAddress.ToString().PadRight(16, ' '));
                    toReturn.AppendLine(host.Value.HostName);
                }
            }

            if (routeChangedCondition?.PreviousRoute != null)
            {
                toReturn.AppendLine("Previous Route");
                dataset.PreviousRoute = routeChangedCondition.PreviousRoute;

                foreach (KeyValuePair<ushort, ActionTable> host in dataset.PreviousRoute.Hosts)
                {
                    toReturn.Append(host.Key.ToString().PadRight(4, ' '));
                    toReturn.Append(host.Value.IPAddress.ToString().PadRight(16, ' '));
                    toReturn.AppendLine(host.Value.HostName);
                }
            }

            // TracesForDisplay is never null here, since BuildTracesForDisplay always returns a
            // list. The header takes its column count from the first row, and every row has one
            // value per current-route hop.
            if (dataset.TracesForDisplay.Count > 0)
            {
                toReturn.AppendLine();
                toReturn.AppendLine(dataset.TracesForDisplay.First().TracesTextHeader());

                foreach (var trace in dataset.TracesForDisplay)
                {
                    toReturn.AppendLine(trace.ToPrintString());
                }
            }

            return toReturn.ToString();
        }

        private IEnumerable<OutlineSerializer> GetTraceDataFromCollector(DirectorySet collector)
        {
            // With no collector, null is returned; BuildTracesForDisplay treats that as an empty
            // trace list.
            if (collector == null) { return null; }

            // ToArray runs inside the lock so that the results are read while collector.Entities
            // is held, not later when the caller enumerates them.
            lock (collector.Entities)
            {
                // The configured type string is compared with RouteChangedCondition's full type
                // name. A match selects a tick range ending now; with 3600 seconds, Start is one
                // hour before End.
                if (AlertConditionType.Equals(typeof(RouteChangedCondition).FullName))
                {
                    DateTime utcNow = DateTime.UtcNow;
                    var aspectEditor = new AspectEditor
                    {
                        Start = utcNow.AddSeconds(AlertConditionQuantity * -1).Ticks,
                        End = utcNow.Ticks
                    };
                    return collector.DeployMethod(aspectEditor, 500000).ToArray();
                }
                else
                {
                    // Condition types other than route-changed pass the configured quantity alone.
                    return collector.DeployMethod(AlertConditionQuantity).ToArray();
                }
            }
        }

        private static void AddHtmlTraceData(ref StringBuilder buffer, HistoryDataSet dataSource)
        {
            // Writes nothing at all when there are no rows, so no empty heading or table appears.
            if (dataSource.TracesForDisplay == null || dataSource.TracesForDisplay.Count == 0)
            {
                return;
            }

            buffer.AppendLine("<h3>Recent traces</h3>");
            buffer.AppendLine("<table>");
            // The header's column count comes from the first row.
            buffer.AppendLine(dataSource.TracesForDisplay.First().TracesHtmlHeader());

            foreach (var trace in dataSource.TracesForDisplay)
            {
                buffer.AppendLine(trace.ToHtml());
            }

            // Closes the tbody that TracesHtmlHeader opened, and the table.
            buffer.AppendLine("</tbody></table>");
        }

        /// <summary>
        /// Writes the current-route table only when RouteHosts is set, and the previous-route table
        /// only when PreviousRoute is set. The current rows come from LastSample.HideDevice.Hosts,
        /// the same collection BuildDataSource stored in RouteHosts. Host names are HTML-encoded
        /// and IPs are formatted with ToStringSafe.
        /// </summary>
        private static void AddHtmlRouteTable(ref StringBuilder buffer, HistoryDataSet dataSource)
        {
            if (dataSource.RouteHosts != null)
            {
                buffer.AppendLine("<h3>Current Route</h3>");
                buffer.AppendLine("<div class=\"table-responsive\"><table class=\"table route\">");
                buffer.AppendLine("<thead><tr><th>Hop</th><th>IP Address</th><th>Hostname</th></tr></thead>");
                buffer.AppendLine("<tbody>");

                foreach (KeyValuePair<ushort, ActionTable> host in dataSource.LastSample.HideDevice.Hosts)
                {
                    buffer.AppendLine(string.Format("<tr class=\"normal\"><td>{0}</td><td>{1}</td><td>{2}</td></tr>",
                        host.Key, IpAddressExtension.ToStringSafe(host.Value.IPAddress), WebUtility.HtmlEncode(host.Value.PreferredName)));
                }

                buffer.AppendLine("</tbody></table></div>");
            }

            if (dataSource.PreviousRoute != null)
            {
                buffer.AppendLine("<h3>Previous Route</h3>");
                buffer.AppendLine("<div class=\"table-responsive\"><table class=\"table route\">");
                buffer.AppendLine("<thead><tr><th>Hop</th><th>IP Address</th><th>Hostname</th></tr></thead>");
                buffer.AppendLine("<tbody>");

                foreach (KeyValuePair<ushort, ActionTable> host in dataSource.PreviousRoute.Hosts)
                {
                    buffer.AppendLine(string.Format("<tr class=\"normal\"><td>{0}</td><td>{1}</td><td>{2}</td></tr>",
                        host.Key, IpAddressExtension.ToStringSafe(host.Value.IPAddress), WebUtility.HtmlEncode(host.Value.PreferredName)));
                }

                buffer.AppendLine("</tbody></table></div>");
            }
        }

        /// <summary>
        /// One display row per raw trace: its timestamp plus one latency string for each hop of the
        /// current route, in route order.
        /// </summary>
        private class TraceForDisplay
        {
            public TraceForDisplay(DateTime timeStamp)
            {
                TimeStamp = timeStamp;
                LatencyValues = new List<string>();
            }

            private DateTime TimeStamp { get; }

            public List<string> LatencyValues { get; }

            public string ToPrintString()
            {
                var toReturn = new StringBuilder();

                // Local time in invariant format, padded to 21 so it lines up with the "Time"
                // header padded to the same width.
                toReturn.Append(TimeStamp.ToLocalTime().ToString(CultureInfo.InvariantCulture).PadRight(21, ' '));

                foreach (var latencyValue in LatencyValues)
                {
                    // Each value is padded to 4 to line up with the hop numbers in the text
                    // header; a longer value pushes later columns to the right.
                    toReturn.Append(latencyValue.PadRight(4, ' '));
                }

                return toReturn.ToString();
            }

            public string ToHtml()
            {
                var toReturn = new StringBuilder();
                toReturn.AppendLine("<tr class=\"normal\">");
                toReturn.AppendLine(string.Format("<td>{0}</td>", TimeStamp.ToLocalTime().ToString(CultureInfo.InvariantCulture)));

                foreach (var latencyValue in LatencyValues)
                {
                    // Cells are written without encoding; the values come from
                    // BuildTracesForDisplay and are a number, "-" or "*".
                    toReturn.AppendLine(string.Format("<td>{0}</td>", latencyValue));
                }

                toReturn.AppendLine("</tr>");

                return toReturn.ToString();
            }

            public string TracesTextHeader()
            {
                var toReturn = new StringBuilder();
                toReturn.Append("Time".PadRight(21, ' '));

                // Numbers the columns from 1 to the value count; three values give "Time" padded
                // to 21, then "1", "2" and "3", each padded to 4.
                for (int i = 1; i <= LatencyValues.Count; i++)
                {
                    toReturn.Append(i.ToString().PadRight(4, ' '));
                }

                return toReturn.ToString();
            }

            public string TracesHtmlHeader()
            {
                var toReturn = new StringBuilder();
                toReturn.AppendLine("<thead>");
                toReturn.Append("<tr><th>Time</th>");

                for (int i = 1; i <= LatencyValues.Count; i++)
                {
                    toReturn.Append(string.Format("<th>h{0}</th>", i));
                }

                // Leaves the tbody open; AddHtmlTraceData appends the rows and then closes it.
                toReturn.AppendLine("</tr></thead><tbody>");

                return toReturn.ToString();
            }
        }

        private static void AddHtmlHeader(ref StringBuilder buffer)
        {
            buffer.AppendLine("<div style=\"font-family:Tahoma\">");
        }

        private static void AddHtmlTableStyles(ref StringBuilder buffer)
        {
            buffer.AppendLine("<style type=\"text/css\">");
            buffer.AppendLine("td { padding-right: 10px; font-size: 12px; }");
            buffer.AppendLine("th { text-align: left; border-bottom: 1px solid #000; padding-right: 10px; } th.value { border-left: 1px solid #000; padding-left: 10px; }");
            buffer.AppendLine("table.route { width: 98%; padding-top: 30px; }");
            buffer.AppendLine("</style>");
        }

        private List<TraceForDisplay> BuildTracesForDisplay(RouteHosts routeHosts, IEnumerable<OutlineSerializer> rawTraces)
        {
            var toReturn = new List<TraceForDisplay>();
            // A null trace sequence is treated as empty and yields an empty list.
            foreach (var rawTrace in rawTraces ?? new OutlineSerializer[0])
            {
                var row = new TraceForDisplay(rawTrace.TraceDatime);
                // Iterates the current route's hosts, so every row gets exactly one value per
                // current hop whatever hops the trace itself has.
                foreach (var host in routeHosts)
                {
                    // Picks the first hop of this trace for which the current host's EnableEditor
                    // returns true.
                    var traceHost = rawTrace.HideDevice.Hosts.FirstOrDefault(s => host.Value.EnableEditor(s.Value));
                    string latencyValue;
                    // FirstOrDefault on a KeyValuePair gives the default pair when nothing
                    // matches, and that case is shown as "-".
                    if (traceHost.Equals(default(KeyValuePair<ushort, ActionTable>)))
                    {
                        latencyValue = "-";
                    }
                    else
                    {
                        var latencyKVP = rawTrace.HostLatencies[traceHost.Key];
                        // Negative latencies show as "*". Other values are rounded to whole
                        // numbers with ties to even, so 12.6 gives "13" and 12.5 gives "12".
                        latencyValue = latencyKVP < 0 ? "*" : Math.Round(latencyKVP, 0).ToString(CultureInfo.InvariantCulture);
                    }
                    row.LatencyValues.Add(latencyValue);
                }

                toReturn.Add(row);
            }

            return toReturn;
        }

        private HistoryDataSet BuildDataSource()
        {
            // A collector that is not a DirectorySet becomes null, which yields no route and no
            // traces.
            var collector = Collector as DirectorySet;
            // Takes the last element of CleanMemory, or null when it is empty; RouteHosts then
            // stays null as well.
            var lastSample = collector is null ? null : collector.Entities.SampleSets.CleanMemory.AsEnumerable().Reverse().FirstOrDefault();
            var routeHosts = lastSample is null ? null : lastSample.HideDevice.Hosts;
            var traceData = GetTraceDataFromCollector(collector);
            return new HistoryDataSet
            {
                Collector = collector,
                LastSample = lastSample,
                RouteHosts = routeHosts,
                TracesForDisplay = BuildTracesForDisplay(routeHosts, traceData)
            };
        }
    }
}
