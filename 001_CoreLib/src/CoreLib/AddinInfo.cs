/*
 * Imports a batch of legacy targets and summaries into the ping server on a background task. The
 * constructor queues every target and summary and wraps OrderStub in a Lazy task, so the import
 * starts only on the first read of ImportTask.Value or BatchTask. OrderStub first turns each
 * target into a collector through DeployConfig, then builds summaries and links them to those
 * collectors by target UniqueID, then wires time graphs, and finally starts the collectors.
 * CancelToken is checked between items, currentIdx numbers the progress messages, and the events
 * report progress, per-target errors and the end of the batch.
 */
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.ViewModel;
using Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
	public class AddinInfo : FunctionFactory
	{
		/// <summary>
		/// Used as the first part of the file path from which PP2 bytes are read; null becomes an
		/// empty string.
		/// </summary>
		private readonly string defaultBookmarkText;
		private readonly Queue<XmlFileTree> targetsToProcess;
		private readonly Queue<BitmapInvoker> summariesToProcess;
		private readonly IPingServer pingServer;
		/// <summary>
		/// When true and the query file can be read, a target is loaded from PP2 bytes instead of
		/// starting a new trace.
		/// </summary>
		private readonly bool includeQueryHeaders;

		public event ToolboxEventArgs BatchFinished;
		public event FunctionInfo BatchError;
		public event ViewProvider StatusUpdated;
		public event DeploymentEditor BatchStarted;

		public AddinInfo(string defaultBookmarkText, TemplateInvoker migrantData, IPingServer pingServer, bool includeQueryHeaders)
		{
			this.pingServer = pingServer;
			this.defaultBookmarkText = defaultBookmarkText;
			// Counts targets only, not summaries; it is the total shown in progress messages.
			Count = migrantData.Targets.Count();
			targetsToProcess = new Queue<XmlFileTree>(migrantData.Targets);
			summariesToProcess = new Queue<BitmapInvoker>(migrantData.Summaries);
			this.includeQueryHeaders = includeQueryHeaders;

			// The import runs only on the first read of Value, and later reads return the same
			// task.
			ImportTask = new Lazy<Task<DiskDesigner>>(SearchStore);
		}

		public Lazy<Task<DiskDesigner>> ImportTask { get; private set; }
		public Task BatchTask { get { return ImportTask.Value; } }

		public int Count { get; set; }

		/// <summary>
		/// Cancelling stops OrderStub between items and, through the registration in DeployConfig,
		/// cancels a PP2 load that is still running.
		/// </summary>
		public CancellationTokenSource CancelToken { get; private set; } = new CancellationTokenSource();
		public string LastStatusMessage { get; private set; }

		/// <summary>
		/// Given message "x" while currentIdx is 2 and Count is 5, the text shows position 3 of 5;
		/// a null message skips BatchStarted and keeps LastStatusMessage, but StatusUpdated still
		/// fires with the percent.
		/// </summary>
		private void ExtractEditor(IProgressChangedEventArgs pc, string addinName)
		{
			string displayMessage = pc.StatusMessage;
			if (pc.StatusMessage != null)
			{
				displayMessage = string.Format(Strings.GetString("ImportingAddin"), currentIdx + 1, Count, addinName, pc.StatusMessage);
			}

			if (displayMessage != null)
			{
				LastStatusMessage = displayMessage;
				BatchStarted?.Invoke(displayMessage);
			}

			StatusUpdated?.Invoke(new ProgressChangedEventArgs() { StatusMessage = displayMessage, ProgressPercent = pc.ProgressPercent });
		}

		/// <summary>
		/// Incremented after each target, so the first target shows as 1 while it is being
		/// deployed.
		/// </summary>
		private int currentIdx = 0;
		private DiskDesigner OrderStub()
		{
			DiskDesigner legWorkspaceResult = new DiskDesigner();

			while (targetsToProcess.Count > 0)
			{
				// On cancel, the partial result is returned and no collector is started.
				if (CancelToken.IsCancellationRequested)
				{
					BatchFinished?.Invoke(Strings.GetString("Cancelled"));
					return legWorkspaceResult;
				}

				CancelToken.Token.ThrowIfCancellationRequested();

				XmlFileTree legTarget = targetsToProcess.Dequeue();
				// DeployConfig catches its own failures, so a failed target is still added with a
				// null Collector and the loop goes on.
				var importTargetResult = DeployConfig(legTarget);
				currentIdx++;
				legWorkspaceResult.ImportTargetResults.Add(importTargetResult);
				if (importTargetResult.Exception != null)
				{
					BatchError?.Invoke(string.Format(Strings.GetString("CollectorImportError"), importTargetResult.LegacyTarget.TargetName), importTargetResult.Exception);
				}
			}

			pingServer.GetRunningSquad();

			while (summariesToProcess.Count > 0)
			{
				if (CancelToken.IsCancellationRequested)
				{
					BatchFinished?.Invoke(Strings.GetString("Cancelled"));
					return legWorkspaceResult;
				}

				CancelToken.Token.ThrowIfCancellationRequested();

				BitmapInvoker legSummary = summariesToProcess.Dequeue();
				ISummary summary;

				if(legSummary.AllTargets == 1)
				{
					summary = pingServer.GetAllTargetsSummary();
				}
				else
				{
					summary = pingServer.CreateNewSummary(legSummary.SummaryCaption);
				}

				ClientQueue summmaryResult = new ClientQueue() { Summary = summary, LegacySummary = legSummary };

				legWorkspaceResult.ImportSummaryResults.Add(summmaryResult);

				foreach (EditorSet setting in legSummary.Targets)
				{
					// Targets are matched by UniqueID == TargetID; unmatched targets, or targets
					// whose deploy failed, are skipped without error.
					var target = legWorkspaceResult.ImportTargetResults.FirstOrDefault(it => it.LegacyTarget.UniqueID == setting.TargetID);
					ICollector col = null;
					if (target != null)
					{
						col = target.Collector;
					}
					if (col != null)
					{
						if (legSummary.AllTargets != 1)
						{
							summary.AddHost(col.CollectorID, col.TargetHost.HostID);
						}

						summmaryResult.SummaryItems.Add((col, col.TargetHost));
					}
				}
			}

			// Runs only after all summaries exist, so the lookups below see every summary's
			// targets.
			foreach (ClientQueue sumRes in legWorkspaceResult.ImportSummaryResults)
			{
				foreach (DatabaseOptions item in sumRes.LegacySummary.TimeGraphs)
				{
					// Searches the targets of all summaries, not only sumRes, and takes the first
					// one whose HostID matches.
					var addinTarget = legWorkspaceResult.ImportSummaryResults.SelectMany(it => it.LegacySummary.Targets).FirstOrDefault(it => it.HostID == item.HostID);
					var addinName = addinTarget?.TargetID;

					if(addinName != null)
					{
						var target = legWorkspaceResult.ImportTargetResults.FirstOrDefault(it => it.LegacyTarget.UniqueID == addinName);
						if(target != null)
						{
							if(target.Collector != null)
							{
								sumRes.VisibleTimeGraphs.Add((target.Collector, target.Collector.TargetHost));
							}
						}
					}
				}
			}

			// Starts only successful, unpaused collectors, and only after all summaries are wired.
			foreach (CommandEditor res in legWorkspaceResult.ImportTargetResults.Where(it => it.Collector != null && !it.LegacyTarget.TargetPaused))
			{
				res.Collector.Start();
			}

			BatchFinished?.Invoke(Strings.GetString("ImportFinished"));

			return legWorkspaceResult;
		}

		/// <summary>
		/// Builds one collector, either from PP2 bytes or as a new trace, after trying to delete
		/// the session ID returned by HideDevice; a failed delete is ignored.
		/// </summary>
		private CommandEditor DeployConfig(XmlFileTree legTarget)
		{
			try
			{
				ICollector collector;

				string deleteSessionID = legTarget.HideDevice();
				try
				{
					string deletedCollector = pingServer.DeleteSession(deleteSessionID);
				}
				catch
				{
				}

				string name = string.Format(Strings.GetString("CollectorServerTargetName"), legTarget.IP, legTarget.TargetName);
				string query = string.Format(Strings.GetString("CollectorTargetNameAndQuery"), defaultBookmarkText ?? string.Empty, legTarget.WorkspaceDataFile ?? string.Empty);

				// Falls back to a new trace when the flag is off or the file cannot be read.
				if (this.includeQueryHeaders && Utils.FileHelper.TryReadAllBytes(query, out byte[] queryBytes))
				{
					// start a PP2 task

					TemplateTree addinProgress = new TemplateTree();
					addinProgress.progressInfo = this.pingServer.CreateProgressInfo();
					addinProgress.progressInfo.ProgressChanged += (pc) =>
					{
						this.ExtractEditor(pc, legTarget.TargetName);
					};
					CancelToken.Token.Register(addinProgress.HideDevice);

					// .Result blocks this worker thread until the load finishes.
					string collectorID = this.pingServer.LoadPP2(queryBytes, addinProgress.progressInfo.LoaderID, -1, true, deleteSessionID, name).Result;
					addinProgress.progressInfo = null;

					CancelToken.Token.ThrowIfCancellationRequested();

					collector = pingServer.GetCollectorByID(collectorID);
				}
				else
				{
					// Start collector

					IPAddress address = IPAddress.Parse(legTarget.IP);
					string collectorID = pingServer.CreateNewTrace(name, address, legTarget.Dns, null, default(TimeSpan), deleteSessionID, false);
					collector = pingServer.GetCollectorByID(collectorID);
				}

				CancelToken.Token.ThrowIfCancellationRequested();

				var tmp = collector.SetPersistenceMode(SessionPersistenceMode.PersistLocally);

				return new CommandEditor() { LegacyTarget = legTarget, Collector = collector };
			}
			catch (Exception ex)
			{
				return new CommandEditor() { LegacyTarget = legTarget, Exception = ex };
			}
		}

		private Task<DiskDesigner> SearchStore()
		{
			return Task.Run(QuoteNode);
		}

		private DiskDesigner QuoteNode()
		{
			return OrderStub();
		}

		class TemplateTree
		{
			public Seldevel.Model.IProgressInfo progressInfo;
			public void HideDevice()
			{
				progressInfo?.Cancel();
			}
		}
	}

	/// <summary>
	/// Target results keep the order of the queue.
	/// </summary>
	public class DiskDesigner
	{
		public List<CommandEditor> ImportTargetResults { get; private set; } = new List<CommandEditor>();
		public List<ClientQueue> ImportSummaryResults { get; private set; } = new List<ClientQueue>();
	}

	/// <summary>
	/// DeployConfig sets either Collector or Exception, never both.
	/// </summary>
	public class CommandEditor
	{
		public XmlFileTree LegacyTarget { get; set; }
		public ICollector Collector { get; set; }
		public Exception Exception { get; set; }

		public List<IHost> VisibleTimeGraphs { get; private set; } = new List<IHost>();
	}

	public class ClientQueue
	{
		public BitmapInvoker LegacySummary { get; set; }
		public ISummary Summary { get; set; }

		/// <summary>
		/// Each entry pairs a collector with its TargetHost.
		/// </summary>
		public List<(ICollector collector, IHost host)> SummaryItems { get; private set; } = new List<(ICollector collector, IHost host)>();

		public List<(ICollector collector, IHost host)> VisibleTimeGraphs { get; private set; } = new List<(ICollector collector, IHost host)>();
	}
}
