/*
 * Saves a Ping Plotter file covering the last SecondsToSave seconds of the collector's data when
 * an alert fires. A complete trace is saved at once. An incomplete trace has its number kept until
 * the handler subscribed in PerformStart sees that number through DeployConfig. Saving renders the
 * PP2Path template into a path, asks PingServer for the file bytes, and writes them to a newly
 * created file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Seldevel;
using Seldevel.Alerts.Actions;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Net;
using Seldevel.Settings;

namespace Seldevel.Alerts.Actions
{
	public class SavePP2Action : AlertAction
	{
		public SavePP2Action()
		{
		}

		public override string TypeID => "SavePP2";

		public override string TypeName => "Save Ping Plotter file";

		[Setting]
		public string PP2Path { get; set; }

		[Setting("{{Host.PreferredName}}")]
		public string DefaultPP2FileName { get; set; }

		[Setting]
		public double SecondsToSave { get; set; }

		protected override void PerformStart()
		{
			var collector = Collector;

			if (collector != null)
				collector.DeployConfig += HardCollector_TraceCompleteEvent;
		}

		protected override void PerformStop()
		{
			var collector = Collector;

			if (collector != null)
				collector.DeployConfig -= HardCollector_TraceCompleteEvent;
		}

		private string GetTemplatedFilePath(AlertTemplateDataSource dataSource)
		{
			// The rendered name is made valid, with .pp2 passed as the extension, and its folder
			// is created if it is missing.
			var targetFilePath = global::Utils.FileNameExtensions.ToValidFileName(RenderTemplateFilePath(PP2Path, dataSource, CoreLib.PathScope.keywordsInitialized), ".pp2", true);
			var dp = Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));

			return targetFilePath;
		}

		public override string PerformTestAlert()
		{
			var result = new Newtonsoft.Json.Linq.JObject();

			var destinationCollector = Collector;

			if (destinationCollector == null)
				throw new Exception("Unable to test; cannot save because destination collector group is not defined.");

			var dataSource = CreateDefaultTemplateDataSource();

			try
			{
				var targetFilePath = GetTemplatedFilePath(dataSource);

				var alertSystem = AlertSystem;
				if (alertSystem != null)
				{
					// File.Create truncates any existing file before the data is requested.
					using (var fs = File.Create(targetFilePath))
					{
						var collectionStart = Collector.GetDataTemporals().Start;
						var collectionEnd = Collector.GetDataTemporals().End;

						// Starts at the later of the collection start and the end minus
						// SecondsToSave. For example, with data spanning 0 to 300 s, a value of 60
						// starts at 240 s and a value of 600 starts at 0 s.
						var startOffset = (collectionStart > (collectionEnd.Subtract(TimeSpan.FromSeconds(SecondsToSave)))) ? collectionStart : collectionEnd.Subtract(TimeSpan.FromSeconds(SecondsToSave));
						// The test blocks on Result, while SavePP2Entry awaits the same call.
						var pp2 = alertSystem.PingServer.SavePP2(Collector.CollectorID, startOffset, collectionEnd, 10000, alertSystem.LicenseService.GetCurrent()).Result;
						if (pp2 != null)
							fs.Write(pp2, 0, pp2.Length);
						fs.Flush();
					}
				}

				result["log_file"] = targetFilePath;

			}
			catch (Exception e)
			{
				result["error"] = e.Message;
			}

			return result.ToString();
		}

		private List<long> _triggeredSampleSets = new List<long>();

		public override void PerformAction(CoreLib.DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs)
		{
			// save the trace to the gathering list so we can write it out in its completion event handler (since we're trying to log path changes and need the complete sample to do so).
			if (traceEventArgs.TraceComplete)
			{
				SavePP2Entry(traceEventArgs);
			}
			else
			{
				lock (_triggeredSampleSets)
				{
					// Pending saves are keyed by trace number, and removing before adding keeps at
					// most one entry per number.
					var pendingCollectionExists = _triggeredSampleSets.Remove(traceEventArgs.TraceNumber);
					_triggeredSampleSets.Add(traceEventArgs.TraceNumber);
				}
			}

			LastPerformResultDescription = string.Format("Scheduled Ping Plotter session to save to file {0}", GetTemplatedFilePath(CreateDefaultTemplateDataSource()));
		}

		private void HardCollector_TraceCompleteEvent(ITraceEventArgs traceEventArgs)
		{
			lock (_triggeredSampleSets)
			{
				// Saves only for trace numbers recorded by PerformAction, and each only once.
				if (!_triggeredSampleSets.Remove(traceEventArgs.TraceNumber))
					return;
			}


			SavePP2Entry(traceEventArgs);
		}

		/// <summary>
		/// async void means callers cannot await this method. A failure is reported through
		/// ContextException, never thrown.
		/// </summary>
		private async void SavePP2Entry(ITraceEventArgs traceEventArgs)
		{
			try
			{
				// The trace arguments are not used; the saved window is taken from the collector's
				// data as of this call.
				var dataSource = CreateDefaultTemplateDataSource();

				var targetFilePath = GetTemplatedFilePath(dataSource);

				var alertSystem = AlertSystem;
				if (alertSystem != null)
				{
					using (var fs = File.Create(targetFilePath))
					{
						var collectionStart = Collector.GetDataTemporals().Start;
						var collectionEnd = Collector.GetDataTemporals().End;

						var startOffset = (collectionStart > (collectionEnd.Subtract(TimeSpan.FromSeconds(SecondsToSave)))) ? collectionStart : collectionEnd.Subtract(TimeSpan.FromSeconds(SecondsToSave));
						var pp2 = await alertSystem.PingServer.SavePP2(Collector.CollectorID, startOffset, collectionEnd, 10000, alertSystem.LicenseService.GetCurrent());
						if (pp2 != null)
							fs.Write(pp2, 0, pp2.Length);
						fs.Flush();
					}
				}
			} catch (Exception e)
			{
				// Wraps the failure with a message prefix and keeps the original as the inner
				// exception.
				TriggerContextException(new Exception(string.Format("Unable to save PP2 path; {0}", e.Message), e));
			}
		}
	}
}
