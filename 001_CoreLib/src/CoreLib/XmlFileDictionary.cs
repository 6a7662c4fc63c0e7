/*
 * Resolves a set of host names concurrently, creates a collector for each through the controller,
 * then starts the collectors, reporting status, progress and errors through events. Start runs
 * RunBatch on a pool task, but RunBatch is async void, so that task ends when RunBatch first
 * yields, not when the batch is done; callers should wait on BatchTask. BatchTask completes when
 * the resolve loop exits, or faults if an exception escapes RunBatch before then. Each event keeps
 * its handlers in a private delegate field, and the accessors update that field with a
 * compare-and-exchange loop, so handlers can be added or removed from several threads at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
	public class XmlFileDictionary : FunctionFactory
	{
		private readonly IEnumerable<string> _monikers;
		private readonly PaneSettings _controller;
		private readonly TimeSpan _timeout;
		private readonly string _name;
		/// <summary>
		/// When nonzero, names are not resolved to addresses and collectors are created through
		/// FreeEmulator with this number.
		/// </summary>
		private readonly long _addressAsNum;
		private string _currentData;
		private Task _batchTask;
		private ToolbarList _mibFile;
		private ViewProvider _progressChanged;
		private DeploymentEditor _statusChanged;
		private FunctionInfo _resolveFailed;
		private ToolboxEventArgs _batchMessage;
		private CancellationTokenSource _cancelToken = new CancellationTokenSource();
		private TaskCompletionSource<object> _batchCompletion = new TaskCompletionSource<object>();

		public XmlFileDictionary(ToolbarList mibFile, IEnumerable<string> names, PaneSettings controller, TimeSpan timeout, string name, long address = 0)
		{
			_mibFile = mibFile;
			_monikers = names;
			_controller = controller;
			_timeout = timeout;
			_name = name;
			_addressAsNum = address;
			// BatchTask is bound to the completion source here, so callers can await it before
			// Start has been called.
			BatchTask = _batchCompletion.Task;
		}

		/// <summary>
		/// Number of monikers
		/// </summary>
		public int Count => _monikers.Count();

		public string LastStatusMessage
		{
			get => _currentData;
			private set => _currentData = value;
		}

		/// <summary>
		/// Task that completes when the collectors of the batch have been created
		/// </summary>
		public Task BatchTask
		{
			get => _batchTask;
			private set => _batchTask = value;
		}

		/// <summary>
		/// Cancels the creation of the collectors of a batch
		/// </summary>
		public CancellationTokenSource CancelToken
		{
			get => _cancelToken;
			private set => _cancelToken = value;
		}

		public event ViewProvider StatusUpdated
		{
			add
			{
				// Combines the handler with a snapshot of the field, then writes the result only
				// if the field still holds that snapshot; if another thread changed it meanwhile,
				// the loop retries on the new value. The other three events use the same pattern.
				var hListeners = _progressChanged;
				ViewProvider sum, hList;
				do
				{
					hList = hListeners;
					sum = hList + value;
					hListeners = Interlocked.CompareExchange(ref _progressChanged, sum, hList);
				} while (hListeners != hList);
			}
			remove
			{
				var hListeners = _progressChanged;
				ViewProvider sum, hList;
				do
				{
					hList = hListeners;
					sum = hList - value;
					hListeners = Interlocked.CompareExchange(ref _progressChanged, sum, hList);
				} while (hListeners != hList);
			}
		}

		public event DeploymentEditor BatchStarted
		{
			add
			{
				var hListeners = _statusChanged;
				DeploymentEditor sum, hList;
				do
				{
					hList = hListeners;
					sum = hList + value;
					hListeners = Interlocked.CompareExchange(ref _statusChanged, sum, hList);
				} while (hListeners != hList);
			}
			remove
			{
				var hListeners = _statusChanged;
				DeploymentEditor sum, hList;
				do
				{
					hList = hListeners;
					sum = hList - value;
					hListeners = Interlocked.CompareExchange(ref _statusChanged, sum, hList);
				} while (hListeners != hList);
			}
		}

		public event FunctionInfo BatchError
		{
			add
			{
				var hListeners = _resolveFailed;
				FunctionInfo sum, hList;
				do
				{
					hList = hListeners;
					sum = hList + value;
					hListeners = Interlocked.CompareExchange(ref _resolveFailed, sum, hList);
				} while (hListeners != hList);
			}
			remove
			{
				var hListeners = _resolveFailed;
				FunctionInfo sum, hList;
				do
				{
					hList = hListeners;
					sum = hList - value;
					hListeners = Interlocked.CompareExchange(ref _resolveFailed, sum, hList);
				} while (hListeners != hList);
			}
		}

		public event ToolboxEventArgs BatchFinished
		{
			add
			{
				var hListeners = _batchMessage;
				ToolboxEventArgs sum, hList;
				do
				{
					hList = hListeners;
					sum = hList + value;
					hListeners = Interlocked.CompareExchange(ref _batchMessage, sum, hList);
				} while (hListeners != hList);
			}
			remove
			{
				var hListeners = _batchMessage;
				ToolboxEventArgs sum, hList;
				do
				{
					hList = hListeners;
					sum = hList - value;
					hListeners = Interlocked.CompareExchange(ref _batchMessage, sum, hList);
				} while (hListeners != hList);
			}
		}

		/// <summary>
		/// Stores the message, then raises BatchStarted, whose delegate field this is.
		/// </summary>
		private void SendStatusChanged(string status)
		{
			LastStatusMessage = status;
			_statusChanged?.Invoke(status);
		}

		/// <summary>
		/// Starts the batch on its own task
		/// </summary>
		/// <returns>The started task</returns>
		public Task Start()
		{
			return Task.Factory.StartNew(RunBatchOnMonikers);
		}

		private async void RunBatch(IEnumerable<string> names)
		{
			try
			{
			var collectors = new List<ICollector>();
			int cc = 0;

			TimeSpan interval = default(TimeSpan);
			// interval starts at zero, is passed by ref to this call, and is then given to the
			// resolver.
			FileAttribute.HideDevice(ref interval);

			using (var resolver = new ContextEventArgsStubResolver(StreamEventArgs.HideDevice(76063), 40, interval))
			{
				List<Task<EditorAttribute>> tasks = names.Select(t =>
				{
					// A name that already carries an IP address becomes a completed task at once;
					// only the others are queued on the resolver.
					var host = EditorAttribute.ExtractEditor(t);
					if (!IpAddressExtension.IsNull(host.IPAddress))
					{
						return Task.FromResult(host);
					}

					return resolver.UnregisterServer<EditorAttribute>(() =>
					{
						SendStatusChanged(string.Format(StreamEventArgs.HideDevice(75977), host.Hostname));

						// In numeric-address mode the status message is still sent, but the host
						// is returned without looking up an address.
						if (_addressAsNum != 0) return host;

						try
						{
							var ipAddress = PageLoader.EnableEditor(_mibFile, host);
							host.IPAddress = ipAddress;
							return host;
						}
						catch (Exception ex)
						{
							// The failure is wrapped with the host name, and the loop below
							// reports it through BatchError.
							throw new ResolveException(string.Format(StreamEventArgs.HideDevice(76010), host.Hostname, ex.Message), ex);
						}
					});
				})
					.ToList();

				// WaitAny blocks this thread until any task finishes; removing that task ensures
				// each result is handled once, in completion order rather than input order.
				while (tasks.Count > 0)
				{
					// Cancellation is checked only between completions; unfinished tasks are
					// abandoned, and the collectors already created are still started below.
					if (CancelToken.IsCancellationRequested)
					{
						_batchMessage?.Invoke(StreamEventArgs.HideDevice(76122));
						break;
					}

					var indexCompletedTask = Task.WaitAny(tasks.ToArray());
					var taskTaskThatCompleted = tasks[indexCompletedTask];
					tasks.RemoveAt(indexCompletedTask);
					try
					{
						// The task has already finished, so awaiting it either yields its host or
						// rethrows its exception into the catch below.
						var unicastAddressHost = await taskTaskThatCompleted;
						ICollector collector;

						if (_addressAsNum != 0)
						{
							collector = await _controller.FreeEmulator(unicastAddressHost.JoinBookmark, _name, _timeout, _addressAsNum);
						}
						else
						{
							collector = await _controller.SearchTemplate(unicastAddressHost.JoinBookmark, unicastAddressHost.Hostname, unicastAddressHost.IPAddress, _name, _timeout, true);
						}

						collectors.Add(collector);

						SendStatusChanged(string.Format(StreamEventArgs.HideDevice(76153), unicastAddressHost.Hostname, collector.TargetHost.IPAddress));
					}
					catch (Exception ex)
					{
						_resolveFailed?.Invoke(string.Format(StreamEventArgs.HideDevice(76194), ex.Message), ex);
					}
					cc++;
					// Count enumerates the names again on each pass; for example, with 4 names the
					// third handled task reports 75. After a cancellation the value never reaches
					// 100.
					var percentage = ((float)cc / Count) * 100;
					_progressChanged?.Invoke(new ProgressChangedEventArgs { ProgressPercent = percentage });
				}

				// Reached both after every task is handled and after a cancellation break; with no
				// names the loop never runs and the batch completes at once.
				_batchCompletion.SetResult(null);
				tasks = null;
			}

			_batchMessage?.Invoke(StreamEventArgs.HideDevice(4358));

			foreach (ICollector collector in collectors)
			{
				// The status each Start returns is not used.
				CollectorStatus status = collector.Start();
			}
			}
			catch (Exception ex)
			{
				// TrySetException is used because the completion may already hold a result once
				// the collectors are starting.
				_batchCompletion.TrySetException(ex);
			}
		}

		private void RunBatchOnMonikers()
		{
			RunBatch(_monikers);
		}

		private class ResolveException : Exception
		{
			public ResolveException(string message, Exception innerException) : base(message, innerException)
			{
			}
		}
	}
}
