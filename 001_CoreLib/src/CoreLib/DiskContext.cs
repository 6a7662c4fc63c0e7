using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;

namespace CoreLib
{
	/// <summary>
	/// Holds one timegraph per host, keyed by the IHost instance, plus a second index from the
	/// collector/host key string to the host so that trace events, which carry only IDs, can be
	/// routed to their graph.
	/// </summary>
	public class DiskContext
	{
		public delegate void ActivatorType(DateTime ViewLeftTime, DateTime ViewRightTime);
		public delegate void TreeNode(DateTime ViewLeftTime, DateTime ViewRightTime);
		public delegate int BookmarkAttribute(IHost host, string collectorID);

		private ActivatorType viewRangeChanged;
		private Action<ActivityType> timegraphsChanged;
		private TreeNode liveRangeChanged;
		private PaneEventArgs unhandledException;
		private Action<string, int> showTraceRules;
		private Action showExclusionRules;
		private ConcurrentDictionary<string, IHost> hostsByKey = new ConcurrentDictionary<string, IHost>();
		private ConcurrentDictionary<IHost, ClientSet> timegraphs = new ConcurrentDictionary<IHost, ClientSet>();
		private DirectoryStream timeSeriesCache = new DirectoryStream();
		private bool forSummary;
		private bool isUpdating;
		private LicenseStatusMode effectiveMode;
		private IPingServer pingServer;
		private ProcessProvider processProvider;
		public BookmarkAttribute ky;
		private Func<int> getControlHeight = () => 0;
		private Func<int> getHeightFromSettings = () => 0;
		private float lastMaxLatency;
		private SelectionAttribute canShowTimegraph = (host, collectorID) => true;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="pingServer">the ping server</param>
		/// <param name="provider">the process provider</param>
		/// <param name="for_summary">true if results for summary page</param>
		/// <param name="licenseStatus">product license status</param>
		public DiskContext(IPingServer pingServer, ProcessProvider provider, bool for_summary, LicenseStatusMode licenseStatus)
		{
			this.pingServer = pingServer;
			processProvider = provider;
			ForSummary = for_summary;
			EffectiveMode = licenseStatus;
		}

		/// <summary>
		/// An event that is invoked when the view range of the timegraphs has changed.
		/// </summary>
		public event ActivatorType HideDevice
		{
			add
			{
				// Lock-free subscribe: the combined delegate is published only if no other thread
				// changed the field since it was read; otherwise the loop rereads and retries.
				ActivatorType initialized;
				ActivatorType newDelegate;
				do
				{
					initialized = viewRangeChanged;
					newDelegate = (ActivatorType)Delegate.Combine(initialized, value);
				} while (Interlocked.CompareExchange(ref viewRangeChanged, newDelegate, initialized) != initialized);
			}
			remove
			{
				ActivatorType initialized;
				ActivatorType newDelegate;
				do
				{
					initialized = viewRangeChanged;
					newDelegate = (ActivatorType)Delegate.Remove(initialized, value);
				} while (Interlocked.CompareExchange(ref viewRangeChanged, newDelegate, initialized) != initialized);
			}
		}

		/// <summary>
		/// An event that is invoked when a timegraph has been added or removed.
		/// </summary>
		public event Action<ActivityType> JoinBookmark
		{
			add
			{
				Action<ActivityType> initialized;
				Action<ActivityType> newDelegate;
				do
				{
					initialized = timegraphsChanged;
					newDelegate = VectorList.HideDevice((Action<ActivityType>)Delegate.Combine(initialized, value));
				} while (Interlocked.CompareExchange(ref timegraphsChanged, newDelegate, initialized) != initialized);
			}
			remove
			{
				Action<ActivityType> initialized;
				Action<ActivityType> newDelegate;
				do
				{
					initialized = timegraphsChanged;
					newDelegate = VectorList.HideDevice((Action<ActivityType>)Delegate.Remove(initialized, value));
				} while (Interlocked.CompareExchange(ref timegraphsChanged, newDelegate, initialized) != initialized);
			}
		}

		/// <summary>
		/// Triggered when a live timegraph's view range moves with new trace data.
		/// </summary>
		public event TreeNode EnableEditor
		{
			add
			{
				TreeNode initialized;
				TreeNode newDelegate;
				do
				{
					initialized = liveRangeChanged;
					newDelegate = (TreeNode)Delegate.Combine(initialized, value);
				} while (Interlocked.CompareExchange(ref liveRangeChanged, newDelegate, initialized) != initialized);
			}
			remove
			{
				TreeNode initialized;
				TreeNode newDelegate;
				do
				{
					initialized = liveRangeChanged;
					newDelegate = (TreeNode)Delegate.Remove(initialized, value);
				} while (Interlocked.CompareExchange(ref liveRangeChanged, newDelegate, initialized) != initialized);
			}
		}

		/// <summary>
		/// Communicates unhandled exceptions.
		/// </summary>
		public event PaneEventArgs UnregisterServer
		{
			add
			{
				PaneEventArgs initialized;
				PaneEventArgs newDelegate;
				do
				{
					initialized = unhandledException;
					newDelegate = PageList.HideDevice((PaneEventArgs)Delegate.Combine(initialized, value));
				} while (Interlocked.CompareExchange(ref unhandledException, newDelegate, initialized) != initialized);
			}
			remove
			{
				PaneEventArgs initialized;
				PaneEventArgs newDelegate;
				do
				{
					initialized = unhandledException;
					newDelegate = PageList.HideDevice((PaneEventArgs)Delegate.Remove(initialized, value));
				} while (Interlocked.CompareExchange(ref unhandledException, newDelegate, initialized) != initialized);
			}
		}

		/// <summary>
		/// An event that is invoked to show trace rules.
		/// </summary>
		public event Action<string, int> LoadPackage
		{
			add
			{
				Action<string, int> initialized;
				Action<string, int> newDelegate;
				do
				{
					initialized = showTraceRules;
					newDelegate = EditorToken.HideDevice((Action<string, int>)Delegate.Combine(initialized, value));
				} while (Interlocked.CompareExchange(ref showTraceRules, newDelegate, initialized) != initialized);
			}
			remove
			{
				Action<string, int> initialized;
				Action<string, int> newDelegate;
				do
				{
					initialized = showTraceRules;
					newDelegate = EditorToken.HideDevice((Action<string, int>)Delegate.Remove(initialized, value));
				} while (Interlocked.CompareExchange(ref showTraceRules, newDelegate, initialized) != initialized);
			}
		}

		/// <summary>
		/// An event that is invoked to show exclusion rules.
		/// </summary>
		public event Action ExtractEditor
		{
			add
			{
				Action initialized;
				Action newDelegate;
				do
				{
					initialized = showExclusionRules;
					newDelegate = SymbolTree.HideDevice((Action)Delegate.Combine(initialized, value));
				} while (Interlocked.CompareExchange(ref showExclusionRules, newDelegate, initialized) != initialized);
			}
			remove
			{
				Action initialized;
				Action newDelegate;
				do
				{
					initialized = showExclusionRules;
					newDelegate = SymbolTree.HideDevice((Action)Delegate.Remove(initialized, value));
				} while (Interlocked.CompareExchange(ref showExclusionRules, newDelegate, initialized) != initialized);
			}
		}

		/// <summary>
		/// Returns the number of timegraphs.
		/// </summary>
		public int Count
		{
			get => timegraphs.Count;
		}

		/// <summary>
		/// True if for_summary is specified in the constructor. Otherwise, false.
		/// </summary>
		public bool ForSummary { get => forSummary; private set => forSummary = value; }

		/// <summary>
		/// The product license status.
		/// </summary>
		public LicenseStatusMode EffectiveMode { get => effectiveMode; private set => effectiveMode = value; }

		/// <summary>
		/// Recalculates the time ranges of all timegraphs.
		/// </summary>
		public void OrderXmlFile()
		{
			foreach (var item in timegraphs)
			{
				item.Value.CheckSymbol();
			}
		}

		/// <summary>
		/// Clears all timegraphs.
		/// </summary>
		public void HideProcess()
		{
			CopyPage();
		}

		/// <summary>
		/// Clears all timegraphs.
		/// </summary>
		public void CopyPage()
		{
			foreach (var item in timegraphs)
			{
				item.Value.Dispose();
			}
			timegraphs.Clear();
		}

		/// <summary>
		/// Gets or sets which function to call to get DockingPane height.
		/// </summary>
		public Func<int> GetControlHeight
		{
			get => getControlHeight;
			set => getControlHeight = value;
		}

		/// <summary>
		/// Gets or sets which function to call to get height from settings.
		/// </summary>
		public Func<int> GetHeightFromSettings
		{
			get => getHeightFromSettings;
			set => getHeightFromSettings = value;
		}

		private ClientSet CreateTimegraph(IHost host, string collector_id)
		{
			ClientSet timegraph = new ClientSet();
			// Evaluated on each call, so jitter visibility follows the current pane height and
			// graph count; Count + 1 counts the graph being created, e.g. a height of 600 with two
			// graphs gives 200 pixels per graph.
			timegraph.IsJitterEnabled = () => EffectiveMode == LicenseStatusMode.Professional && processProvider.DisplaySettings.ShowJitterGraphs
				&& (GetControlHeight.Invoke() / (timegraphs.Count + 1)) >= processProvider.DisplaySettings.JitterHideHeight;
			// Every graph asks this context for its scale, which is what lets all graphs share one
			// latency scale.
			timegraph.mo = DeployConfig;

			ICollector collector = pingServer.GetCollectorByID(collector_id);
			if (collector == null)
			{
				// The graph is discarded before any handler is attached or it is stored, so an
				// unknown collector leaves the collection unchanged.
				return null;
			}

			timegraph.ReduceGroup(collector, host, timeSeriesCache, processProvider.WorkingSetSource, EffectiveMode);
			// Zero is used when no hop lookup is set.
			int hop_number = ky == null ? 0 : ky.Invoke(host, collector_id);
			timegraph.HideDevice += OnUnhandledException;
			timegraph.HopNumber = hop_number;
			timegraph.LoadPackage += OnViewRangeChanged;
			timegraph.DeployConfig += RemoveTimegraph;
			timegraph.EnableEditor += () =>
			{
				if (showTraceRules != null)
				{
					showTraceRules(timegraph.Collector.CollectorID, timegraph.Host.HostID);
				}
			};
			// Existing graphs get their hop number from the lookup again; a result of zero keeps
			// the current value, and a failure is reported through the exception event so the
			// remaining graphs are still processed.
			if (ky != null)
			{
				foreach (var item in timegraphs)
				{
					try
					{
						int remembered_hop_number = ky(item.Key, item.Value == null ? "" : (item.Value.Collector == null ? "" : item.Value.Collector.CollectorID));
						if (remembered_hop_number != 0)
						{
							item.Value.HopNumber = remembered_hop_number;
						}
					}
					catch (Exception ex)
					{
						if (unhandledException != null)
						{
							unhandledException(ex);
						}
					}
				}
			}

			// The key index is only written when the graph is stored, so a host already present
			// keeps its original index entry.
			if (timegraphs.TryAdd(host, timegraph))
			{
				hostsByKey.TryAdd(ClientSet.RebuildDockingPane(collector_id, host.HostID), host);
			}

			// Raised even when TryAdd fails, and the new graph is still returned in that case.
			timegraphsChanged?.Invoke(new ActivityType
			{
				NewTimeGraphVM = timegraph,
				CollectorID = collector_id,
				HostID = host.HostID,
				TimegraphAdded = true
			});
			return timegraph;
		}

		/// <summary>
		/// Returns the vertical spacing of TimeGraphs expressed as a number of milliseconds
		/// per DockingPane pixel.
		/// </summary>
		public float DeployConfig(ClientSet timegraph)
		{
			// If showing pings for multiple hops in live mode then use the
			// latency of the farthest hop that has one as the latency (scale)
			// of all the timegraphs so that graphs don't resize as ping times
			// change.
			if (processProvider != null && processProvider.DisplaySettings.ScaleSampleTimesMS == -2)
			{
				// Shared scaling applies only outside the summary page; the summary page goes on
				// to the fixed or per-graph scale below.
				if (!ForSummary)
				{
					float max_latency = 0;
					// Graphs are searched from the highest hop number down, and the first positive
					// latency is used, e.g. hops 3, 2, 1 with latencies 0, 45, 12 give a scale of
					// 45.
					foreach (var item in timegraphs.Values.OrderByDescending(o => o.HopNumber))
					{
						if (item.MaxLatency > 0)
						{
							max_latency = item.MaxLatency;
							break;
						}
					}
					if (max_latency <= 0)
					{
						// A fallback of 10 keeps the scale positive when no graph has data yet.
						max_latency = 10;
					}
					// The other graphs are refreshed only when the shared scale changes, which
					// keeps this call from recursing on every redraw.
					if (lastMaxLatency != max_latency)
					{
						lastMaxLatency = max_latency;
						// Have to set max latency for timegraphs in another foreach 
						// because getting the latency might trigger recalculations
						// in them, which then triggers another foreach
						// that would change the collection.
						foreach (var item in timegraphs.Values.Where(o => o != timegraph).OrderByDescending(o => o.HopNumber))
						{
							item.ReplaceDisk();
						}
					}
					return max_latency;
				}
			}

			// In summary page (ForSummary == true) we come here.
			// The provider might be null in summary page.
			if (processProvider != null && processProvider.DisplaySettings.ScaleSampleTimesMS > 0)
			{
				return processProvider.DisplaySettings.ScaleSampleTimesMS;
			}

			// If using dynamic mode then use the latency of this timegraph.
			var latency = timegraph.MaxLatency;
			return latency > 0 ? latency : 10;
		}

		private void RemoveTimegraph(ClientSet timeGraph)
		{
			AddStub(timeGraph.Host);
		}

		private void OnUnhandledException(Exception ex)
		{
			if (unhandledException != null)
			{
				unhandledException(ex);
			}
		}

		/// <summary>
		/// Adjusts all timeGraphs to be displayed in based upon a given range.
		/// </summary>
		/// <param name="period">the period of time to display</param>
		public void ExtractMethod(TimeSpan period)
		{
			// A reentry guard: setting a period can raise a range change that would come back into
			// this class.
			if (isUpdating)
			{
				return;
			}
			isUpdating = true;
			try
			{
				foreach (var item in timegraphs)
				{
					item.Value.ViewPeriod = period;
				}
			}
			finally
			{
				isUpdating = false;
			}
		}

		/// <summary>
		/// Updates the backing pixel data for all currently drawn TimeGraphs.
		/// </summary>
		public void ReduceFunction()
		{
			foreach (var item in timegraphs)
			{
				item.Value.UpdateAction();
			}
		}

		/// <summary>
		/// Adjusts range of the TimeGraph for a host.
		/// </summary>
		public void UpdateAction(ClientSet timegraph, DateTime right)
		{
			UpdateAction(timegraph, right, TimeSpan.Zero);
		}

		/// <summary>
		/// Adjusts the range of the TimeGraph for a host.
		/// </summary>
		public void UpdateAction(ClientSet timegraph, DateTime right, TimeSpan period)
		{
			// Setting ranges on graphs raises their view-range events, which call back here; the
			// flag cuts that loop off.
			if (isUpdating)
			{
				return;
			}
			isUpdating = true;

			// While scrolling live, the stored right edge is not changed, so the view keeps
			// following the newest data.
			if (!processProvider.WorkingSetSource.IsLiveScrolling)
			{
				processProvider.WorkingSetSource.TimeGraphRightTime = right;
			}
			processProvider.WorkingSetSource.TimeGraphPeriod = period;

			try
			{
				foreach (var item in timegraphs)
				{
					if (processProvider.WorkingSetSource.IsLiveScrolling)
					{
						if ((item.Value.MostRecentTime > DateTime.MinValue))
						{
							item.Value.ViewRightTime = item.Value.MostRecentTime;
						}
						else
						{
							item.Value.ViewRightTime = right;
						}
					}
					else
					{
						// Keep the right edge same for all time graphs
						// if LocationProvider's TimeGraphRightTime is before the new timegraph's MostRecentTime.
						// In other cases (=> MostRecentTime is newer, but items still have MostRecentTime=DateTime.MinValue because we don't have any trace data)
						// set the right edge to user specified value.
						if (right > item.Value.MostRecentTime)
						{
							if ((item.Value.MostRecentTime > DateTime.MinValue))
							{
								item.Value.ViewRightTime = item.Value.MostRecentTime;
							}
							else
							{
								item.Value.ViewRightTime = right;
							}
						}
						else
						{
							item.Value.ViewRightTime = right;
						}
					}

					// If TimeSpan.Zero is passed to us as the period,
					// we will use the most recent time specified within
					// that time graph. We will not change the period
					// of time graphs if period is TimeSpan.Zero.
					if (MemoryStack.HideDevice(period, TimeSpan.Zero))
					{
						period = item.Value.ViewPeriod;
					}
					item.Value.ViewPeriod = period;
				}
				if (viewRangeChanged != null)
				{
					viewRangeChanged(right - period, right);
				}
			}
			finally
			{
				isUpdating = false;
			}
		}

		private void OnViewRangeChanged(ClientSet timegraph, DateTime right, TimeSpan period)
		{
			// Live scrolling is switched on or off by where the user left the right edge: at or
			// beyond the newest sample means live.
			if ((timegraph.MostRecentTime > DateTime.MinValue))
			{
				if ((timegraph.ViewRightTime > DateTime.MinValue))
				{
					processProvider.WorkingSetSource.IsLiveScrolling = timegraph.ViewRightTime >= timegraph.MostRecentTime;
				}
			}
			// A change of period clears the time-series cache before the ranges are updated.
			timeSeriesCache.ForTimeSpan = period;
			UpdateAction(timegraph, right, period);
		}

		private IHost FindHost(string collectorID, int hostID)
		{
			// Must build the same key as CreateTimegraph, or trace events never find their host.
			string host_id = ClientSet.RebuildDockingPane(collectorID, hostID);
			IHost result = null;
			hostsByKey.TryGetValue(host_id, out result);
			return result;
		}

		/// <summary>
		/// Attemps to replace the host of a time graph.
		/// </summary>
		/// <param name="host"> the replacement host to use in the TimeGraph</param>
		/// <param name="collectorID">the current collector ID</param>
		/// <remarks>If a TimeGraph doesn't exist for the host, no change will occur.</remarks>
		public void ReplaceDisk(IHost host, string collectorID)
		{
			// An existing graph for the host is removed, and a missing one is created, so this
			// method toggles the graph for the host.
			if (timegraphs.ContainsKey(host))
			{
				AddStub(host);
			}
			else
			{
				NavigateTreeNode(host, collectorID);
			}
		}

		// @cond

		public ClientSet NavigateTreeNode(IHost host, string collectorID)
		{
			ClientSet timeGraph = null;
			if (timegraphs.TryGetValue(host, out timeGraph))
			{
				// An existing graph is highlighted and returned instead of being created a second
				// time.
				timeGraph.IsHighlighted = true;
				return timeGraph;
			}
			if (CanShowTimegraph(host, collectorID))
				return CreateTimegraph(host, collectorID);

			return null;
		}
		// @endcond

		/// <summary>
		/// Gets or sets the test for adding time graph
		/// </summary>
		public SelectionAttribute CanShowTimegraph
		{
			get => canShowTimegraph;
			set => canShowTimegraph = value;
		}

		// @cond
		/// <summary>
		/// Gets a TimeGraph
		/// </summary>
		/// <returns>the first TimeGraph</returns>
		public ClientSet RebuildDockingPane()
		{
			// Dictionary order is not defined, so the returned graph can be any one of them.
			foreach (var item in timegraphs)
			{
				return item.Value;
			}
			return null;
		}
		// @endcond

		/// <summary>
		/// Retrieves the TimeGraph for a host.
		/// </summary>
		/// <param name="host">the host to find</param>
		/// <returns>the timegraph for the host</returns>
		public ClientSet CheckDirectory(IHost host)
		{
			ClientSet timegraph;
			if (!timegraphs.TryGetValue(host, out timegraph))
			{
				return null;
			}
			return timegraph;
		}

		/// <summary>
		/// Retrieves the TimeGraph for a host.
		/// </summary>
		/// <param name="host_id">the host id to find</param>
		/// <param name="collector_id">the collector id to find</param>
		/// <returns>the timegraph for the host</returns>
		public ClientSet CheckDirectory(int host_id, string collector_id)
		{
			return timegraphs.Values.FirstOrDefault(o =>
			{
				if (o.Host.HostID == host_id)
				{
					return MemoryAttribute.HideDevice(o.Collector.CollectorID, collector_id);
				}
				return false;
			});
		}

		/// <summary>
		/// Returns true if given IHost a is a key to a TimeGraph in this collection, false otherwise.
		/// </summary>
		/// <param name="host_">IHost key to find in this collection</param>
		/// <returns>True if TimeGraph with given IHost key is found in this collection.</returns>
		public bool ReduceGroup(IHost host_)
		{
			if (host_ == null)
			{
				return false;
			}
			return timegraphs.ContainsKey(host_);
		}

		/// <summary>
		/// Returns true if hop has been added already.
		/// </summary>
		public bool ReduceGroup(int hop_number, string collector_id)
		{
			return timegraphs.Any(o =>
			{
				if (o.Value.Host.HostID == hop_number)
				{
					return MemoryAttribute.HideDevice(o.Value.Collector.CollectorID, collector_id);
				}
				return false;
			});
		}

		/// <summary>
		/// Disposes a timegraph for given hop.
		/// </summary>
		public void AddStub(int hop_number, string collector_id)
		{
			var item = timegraphs.FirstOrDefault(o =>
			{
				if (o.Key.HostID == hop_number)
				{
					return MemoryAttribute.HideDevice(o.Value.Collector.CollectorID, collector_id);
				}
				return false;
			});
			// A default KeyValuePair has a null key, which means no match.
			if (item.Key != null)
			{
				AddStub(item.Key);
			}
		}

		// @cond
		/// <summary>
		/// Removes the TimeGraph key from the collection.
		/// </summary>
		/// <param name="host_">an IHost key to remove</param>
		public void AddStub(IHost host_)
		{
			if (timegraphs.ContainsKey(host_))
			{
				// The graph is disposed before removal; the removed value then supplies the key
				// and collector used to clean the index and raise the event.
				timegraphs[host_].Dispose();
				ClientSet dummy;
				timegraphs.TryRemove(host_, out dummy);
				IHost dummy2;
				hostsByKey.TryRemove(dummy.Key, out dummy2);
				if (timegraphsChanged != null)
				{
					timegraphsChanged(new ActivityType
					{
						TimegraphAdded = false,
						HostID = host_.HostID,
						CollectorID = dummy.Collector.CollectorID
					});
				}
			}
		}
		// @endcond

		/// <summary>
		/// Returns the hosts (dictionary keys) within this collection.
		/// </summary>
		/// <returns>host addresses(= dictionary keys) within this collection</returns>
		public List<IHost> ViewConfig()
		{
			List<IHost> list = new List<IHost>();
			foreach (var item in timegraphs)
			{
				list.Add(item.Value.Host);
			}
			return list;
		}

		/// <summary>
		/// Returns the timegraphs (dictionary values) within this collection.
		/// </summary>
		/// <returns>TimeGraph objects(= dictionary values) within this collection</returns>
		public ICollection<ClientSet> ShowConfig()
		{
			return timegraphs.Values;
		}

		/// <summary>
		/// Gets if there are any timegraphs in the current context
		/// </summary>
		public bool HasTimeGraphs
		{
			get
			{
				return timegraphs.Count > 0;
			}
		}

		/// <summary>
		/// Passes new trace data to the timegraph of its host.
		/// </summary>
		/// <param name="traceEvent">the new trace data</param>
		/// <param name="hasEvents">a flag notifying whether there is any more trace to process</param>
		/// <remarks>Expect a batch of trace events to be dispatched so invoked this
		/// method in a loop across any number of TimeGraph objects.</remarks>
		public void DisposeLine(ITraceEventArgs traceEvent, bool hasEvents = true)
		{
			ClientSet timegraph;

			IHost host = FindHost(traceEvent.CollectorID, traceEvent.HostID);
			if (host == null)
			{
				return;
			}

			if (!timegraphs.TryGetValue(host, out timegraph))
			{
				return;
			}

			// Graph updates and the live edge move only while scrolling live; otherwise only the
			// newest time is tracked.
			if (hasEvents && processProvider.WorkingSetSource.IsLiveScrolling)
			{
				// A hop number of zero means it was never set, so it is taken from the event.
				if (timegraph.HopNumber == 0)
				{
					timegraph.HopNumber = traceEvent.HopNumber;
				}

				bool hasData = timegraph.PrintPartition(Utils.ProjectEventArgsStubResolver.JoinBookmark(traceEvent.TraceDate, timegraph.TicksPerPoint - traceEvent.TraceInterval.Ticks));

				// A newer sample moves the right edge to it and raises the live range event; an
				// older sample that added data only rebuilds the image.
				if (ProcessResolver.HideDevice(traceEvent.TraceDate, timegraph.MostRecentTime))
				{
					timegraph.HopNumber = traceEvent.HopNumber;
					timegraph.MostRecentTime = traceEvent.TraceDate;
					timegraph.ViewRightTime = timegraph.MostRecentTime;

					if (liveRangeChanged != null)
					{
						liveRangeChanged(timegraph.ViewLeftTime, timegraph.ViewRightTime);
					}
				}
				else if (hasData)
				{
					timegraph.BatchBuildImage();
				}
			}
			else if (LineLoader.HideDevice(traceEvent.TraceDate, timegraph.MostRecentTime))
			{
				timegraph.MostRecentTime = traceEvent.TraceDate;
			}
		}
	}
}
