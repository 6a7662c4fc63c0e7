/*
 * Appends templated lines to a log file for each alert trace, recording the route and the latency
 * of each hop. A complete trace is written at once. For an incomplete trace, its date is recorded,
 * and the handler subscribed in PerformStart writes it when that date comes through DeployConfig.
 * Writing finds the matching sample set, builds a data source from it, renders the path and the
 * entry, and appends with up to three tries. lastRouteID persists between writes, so the route
 * block is printed only when the route changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Seldevel;
using Seldevel.Alerts.Actions;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Net;
using Seldevel.Settings;
using System.IO;

namespace Seldevel.Alerts.Actions
{
	public class LogToFile : AlertAction
	{
		private class RouteHost
		{
			public int Hop { get; set; }
			public string IPAddress { get; set; }
			public string Hostname { get; set; }
		}

		private class LogTemplateDataSource : AlertTemplateDataSource
		{
			public bool RouteChanged { get; set; }
			public List<RouteHost> Route { get; } = new List<RouteHost>();
			public List<string> HopLatencies { get; } = new List<string>();
			public DateTime TraceStarted { get; set; }
		}

		public LogToFile()
		{
		}

		public override string TypeID => "LogToFile";

		public override string TypeName => "Log To File";

		[Setting]
		public string LogFile { get; set; }

		/// <summary>
		/// By default the route table is rendered only when RouteChanged is true, while the final
		/// line with the time and each hop latency is rendered every time.
		/// </summary>
		[Setting("{{#if RouteChanged}}\n\t{{#each Route}}\n\t{{Hop}}\t{{IPAddress}}\t{{Hostname}}{{/each}}\n\n{{/if}}{{Now}},\t{{#each HopLatencies}}{{this}},\t{{/each}}")]
		public string EntryTemplate { get; set; }

		[Setting("{{Host.PreferredName}}")]
		public string DefaultLogFileName { get; set; }

		protected override void PerformStart()
		{
			Collector.DeployConfig += HardCollector_TraceCompleteEvent;
		}

		protected override void PerformStop()
		{
			Collector.DeployConfig -= HardCollector_TraceCompleteEvent;
		}

		private string GetTemplatedFilePath(AlertTemplateDataSource dataSource)
		{
			// Renders the LogFile template, turns it into a valid file name with no forced
			// extension, and creates the parent folder, which CreateDirectory leaves alone if it
			// already exists.
			var targetFilePath = global::Utils.FileNameExtensions.ToValidFileName(RenderTemplateFilePath(LogFile, dataSource, CoreLib.PathScope.keywordsInitialized), null, true);
			var dp = Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));

			return targetFilePath;
		}

		private IEnumerable<string> GetTemplatedEntryLines(LogTemplateDataSource dataSource)
		{
			var entry = RenderTemplate(EntryTemplate, dataSource);

			// Splitting on both characters lets File.AppendAllLines write each rendered line with
			// the platform newline.
			return entry.Split(new char[] { '\n', '\r' });
		}

		private void AddTraceDataToTemplateSource(LogTemplateDataSource dataSource, CoreLib.OutlineSerializer sampleSet)
		{
			dataSource.TraceStarted = sampleSet.TraceDatime;

			foreach (var hopKvp in sampleSet.HideDevice.Hosts)
			{
				var routeHost = new RouteHost
				{
					Hop = hopKvp.Key,
					Hostname = hopKvp.Value.PreferredName,
					IPAddress = hopKvp.Value.IPAddress.Equals(System.Net.IPAddress.None) ? "*" : hopKvp.Value.IPAddress.ToString()
				};

				dataSource.Route.Add(routeHost);
			}

			foreach (var hopLatency in sampleSet.HostLatencies)
			{
				// NaN fails the >= 0 test, so it is checked next. For example, 12.3456 becomes
				// 12.35, NaN becomes *, and any other negative value becomes --.
				if (hopLatency.Value >= 0)
					dataSource.HopLatencies.Add(Math.Round(hopLatency.Value, 2).ToString());
				else if (float.IsNaN(hopLatency.Value))
					dataSource.HopLatencies.Add("*");
				else
					dataSource.HopLatencies.Add("--");
			}
		}

		private LogTemplateDataSource CreateLogTemplateDataSource(CoreLib.OutlineSerializer sampleSet)
		{
			var defaultTemplateDataSource = CreateDefaultTemplateDataSource();
			// Copies the four shared fields from the default source; the route and latency lists
			// stay empty when no sample set is given.
			var logTemplateDataSource = new LogTemplateDataSource
			{
				AlertAction = defaultTemplateDataSource.AlertAction,
				Collector = defaultTemplateDataSource.Collector,
				Host = defaultTemplateDataSource.Host,
				AlertName = defaultTemplateDataSource.AlertName,
			};

			if (sampleSet != null)
				AddTraceDataToTemplateSource(logTemplateDataSource, sampleSet);

			return logTemplateDataSource;
		}

		public override string PerformTestAlert()
		{
			var result = new Newtonsoft.Json.Linq.JObject();

			var destinationCollector = Collector;

			if (destinationCollector == null)
				throw new Exception("Unable to test; cannot log complete trace in place of a completed trace because collector group is not defined.");

			// Scans CleanMemory from newest to oldest for the latest complete sample set; if there
			// is none, the entry is rendered without trace data.
			var latestCompleteSampleSet = destinationCollector.Entities.SampleSets.CleanMemory.AsEnumerable().Reverse().FirstOrDefault(t => t.IsComplete);

			var logTemplateDataSource = CreateLogTemplateDataSource(latestCompleteSampleSet);
			// Forced to true so that the test output includes the route section.
			logTemplateDataSource.RouteChanged = true;

			try
			{
				var targetFilePath = GetTemplatedFilePath(logTemplateDataSource);
				var entryLines = GetTemplatedEntryLines(logTemplateDataSource);

				result["log_file"] = targetFilePath;
				result["log_entry"] = string.Join(Environment.NewLine, entryLines);

				var lineList = new List<string>(entryLines);
				// The marker is written to the file but is left out of the returned log_entry.
				lineList.Insert(0, "*** TEST ***");

				File.AppendAllLines(targetFilePath, lineList, System.Text.Encoding.UTF8);

			} catch (Exception e)
			{
				result["error"] = e.Message;
			}

			return result.ToString();
		}

		public override void PerformAction(CoreLib.DockingPaneDesigner state, bool didChange, Seldevel.Model.ITraceEventArgs traceEventArgs)
		{
			// save the trace to the gathering list so we can write it out in its completion event handler (since we're trying to log path changes and need the complete sample to do so).
			if (traceEventArgs.TraceComplete)
			{
				WriteLogEntry(traceEventArgs);
			} else
			{
				// An incomplete trace is remembered by its date, so the write waits for
				// DeployConfig (the trace completed). Removing before adding keeps at most one pending entry per
				// date.
				lock (_triggeredSampleSets)
				{
					var pendingCollectionExists = _triggeredSampleSets.Remove(traceEventArgs.TraceDate);
					_triggeredSampleSets.Add(traceEventArgs.TraceDate);
				}
			}

			// This path is rendered from the default data source, without any trace fields.
			LastPerformResultDescription = string.Format("Scheduled trace to log to file {0}", GetTemplatedFilePath(CreateDefaultTemplateDataSource()));
		}

		private List<DateTime> _triggeredSampleSets = new List<DateTime>();

		private void HardCollector_TraceCompleteEvent(ITraceEventArgs traceEventArgs)
		{
			lock (_triggeredSampleSets)
			{
				// Only dates recorded by PerformAction are written, and removing the date makes
				// each pending entry fire once.
				if (!_triggeredSampleSets.Remove(traceEventArgs.TraceDate))
					return;
			}


			WriteLogEntry(traceEventArgs);
		}

		private void WriteLogEntry(ITraceEventArgs traceEventArgs)
		{
			var completeSampleSet = Collector.Entities.SampleSets.CleanMemory.AsEnumerable().Reverse().FirstOrDefault(t => t.TraceDatime == traceEventArgs.TraceDate);
			var logTemplateDataSource = CreateLogTemplateDataSource(completeSampleSet);

			if (completeSampleSet != null)
			{
				// lastRouteID starts at -1, so the first entry that has a sample set reports a
				// change unless its RouteID is -1. With no sample set, RouteChanged stays false
				// and lastRouteID is kept.
				logTemplateDataSource.RouteChanged = !(completeSampleSet.HideDevice.RouteID == lastRouteID);
				lastRouteID = completeSampleSet.HideDevice.RouteID;
			}

			string targetFilePath = GetTemplatedFilePath(logTemplateDataSource);
			var entryLines = GetTemplatedEntryLines(logTemplateDataSource);

			Exception lastException = null;
			var succeeded = false;
			// Makes three attempts, waiting 15 ms after each failure on waitEvent. Nothing in this
			// class sets that event, so the wait is a plain delay. Only the last exception is
			// reported, and only when every attempt failed.
			for(var i = 0; i < 3; i++)
			{
				try
				{
					File.AppendAllLines(targetFilePath, entryLines, System.Text.Encoding.UTF8);
					succeeded = true;
				} catch (Exception e)
				{
					lastException = e;

					waitEvent.WaitOne(15);
					continue;
				}
				break;
			}

			if (!succeeded && lastException != null)
				TriggerContextException(lastException);
		}

		private ManualResetEvent waitEvent = new ManualResetEvent(false);
		private long lastRouteID = -1;
	}
}
