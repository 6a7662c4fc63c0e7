/*
 * Runs repeated route traces toward one target host, one in-flight entry per start time, and turns
 * probe replies into hop latencies and stored routes. ExtractEditor decides how many hops to
 * probe, registers a Registry entry keyed by the trace time, queues the packets and schedules the
 * next run. Each reply goes through CopyPage, which updates that entry and shares the reply with
 * the other in-flight traces. Once an entry is complete, CopyPage either adds more hops or
 * finalizes the route and raises the completion events. Both paths lock the database object, and
 * hop reports and events are sent after that lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Utils;
using Seldevel;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.PacketGenerator;

namespace CoreLib
{
	public class ReferenceScope
	{
		/// <summary>
		/// Invoked by ExtractEditor with the new trace's date/time and interval before any of its
		/// packets are queued.
		/// </summary>
		public MenuScope atk;
		/// <summary>
		/// Receives every hop report built in ReportHopResult; when it is null, no hop results are
		/// sent.
		/// </summary>
		public PcitureFactory atl;
		/// <summary>
		/// Holds only traces still underway; an entry is removed when its trace completes or an
		/// ignore packet arrives for it.
		/// </summary>
		private readonly ConcurrentDictionary<DateTime, Registry> traces = new ConcurrentDictionary<DateTime, Registry>(); // keys == trace date/time
		/// <summary>
		/// Read again at each trace start and at each hop extension, so changed settings apply to
		/// later packets.
		/// </summary>
		private readonly Func<CollectorSettings> getSettings;
		private readonly DatabaseManager database;
		private readonly Hosts knownHosts;
		private readonly PluginInvoker invoker;
		private readonly string collectorId;
		/// <summary>
		/// Shared list of recently completed routes, newest last and capped at 100 by SearchStore;
		/// every access locks the list itself.
		/// </summary>
		private readonly List<ImageInfo> recentRoutes;
		private readonly Func<CollectorStatus> getStatus;
		private readonly Func<TimeSpan> getTraceInterval;
		/// <summary>
		/// Host-ID list last attached to a hop report; RouteChanged compares against it so an
		/// unchanged route is not re-sent.
		/// </summary>
		private int[] lastRouteHosts;
		private DateTime lastRouteTime;
		/// <summary>
		/// Starts at construction time and moves only when a timeout-based hop extension is
		/// started.
		/// </summary>
		private DateTime lastTimeoutTrace = DateTime.UtcNow;
		/// <summary>
		/// Makes the first trace created by this instance be flagged the same way as a new route;
		/// CreateTrace clears it.
		/// </summary>
		private bool isFirstTrace = true;
		private readonly ToolbarList hostLookup;
		/// <summary>
		/// Once set, ExtractEditor no longer schedules a follow-up trace; a trace already underway
		/// still finishes.
		/// </summary>
		private bool stopped;

		/// <summary>
		/// Only stores its dependencies; the getter delegates are invoked later, each time a value
		/// is needed.
		/// </summary>
		public ReferenceScope(DatabaseManager database, Hosts knownHosts, List<ImageInfo> recentRoutes,
			PluginInvoker invoker, string collectorId, ToolbarList hostLookup, Func<TimeSpan> getTraceInterval,
			Func<CollectorStatus> getStatus, Func<CollectorSettings> getSettings, CancellationToken cancellationToken)
		{
			this.hostLookup = hostLookup;
			this.getStatus = getStatus;
			this.getTraceInterval = getTraceInterval;
			this.recentRoutes = recentRoutes;
			this.database = database;
			this.invoker = invoker;
			this.collectorId = collectorId;
			this.getSettings = getSettings;
			this.knownHosts = knownHosts;
		}

		// raised when packet couldn't be handled, should never be raised
		public event Action<Exception> HideDevice;

		// raised when a trace completes
		public event EventHandler<OutlineSerializer> JoinBookmark;

		/// <summary>
		/// Raised after JoinBookmark with the completed trace and whether finalizing it added a new
		/// route to the database.
		/// </summary>
		public event IconLayout EnableEditor;

		/// <summary>
		/// Stops rescheduling only; queued packets and open traces are left as they are.
		/// </summary>
		public void UnregisterServer()
		{
			stopped = true;
		}

		private OutlineSerializer CreateTrace(ImageInfo route, DateTime traceTime, TimeSpan interval, bool newRoute = false)
		{
			// Rejects non-UTC times by throwing, so trace keys and time comparisons never mix
			// local and UTC times.
			if (traceTime.Kind != DateTimeKind.Utc)
				throw new Exception(string.Format(StreamEventArgs.HideDevice(62660), traceTime.Kind));

			// The flag passed is true for the first trace of this instance, or when the caller
			// reports a restart or a new route.
			var outline =
				new OutlineSerializer(isFirstTrace | newRoute, traceTime, interval, route);
			isFirstTrace = false;
			return outline;
		}

		// starts trace
		public void ExtractEditor(TimeSpan interHopDelay, bool restart, DateTime scheduledTime)
		{
			try
			{
				var settings = getSettings.Invoke();
				var exactHops = false;
				// exactHops is true when the value ImageSet.HideDevice gives for now and
				// scheduledTime is at most ten seconds; it is passed to CreateTrace like restart.
				if (ImageSet.HideDevice(DateTime.UtcNow, scheduledTime) <= TimeSpan.FromSeconds(10))
				{
					// trace was probably restarted
					exactHops = true;
				}

				PacketInformation[] packets;
				var now = DateTime.UtcNow;
				OutlineSerializer trace;
				ImageInfo referenceRoute;
				var lastRoute = QueueTable.keywordsInitialized;
				var firstHop = 0;
				var tracingAllHops = false;
				// Held while choosing the hop count and creating the trace, so CopyPage cannot
				// change traces or sample sets meanwhile.
				lock (database)
				{
					var candidateRoute = QueueTable.keywordsInitialized;
					// Any in-flight trace whose target hop is known sets the hop count: a target
					// found at hop 9 gives firstHop 10.
					foreach (var route in traces) // look for trace already underway for this target
						if (route.Value.HasTargetPositioningHop)
						{
							firstHop = route.Value.TargetPositioningHop + 1;
							break;
						}

					// Otherwise the newest complete stored trace decides: a route whose last hop
					// is 12 gives 13. With neither source, every hop up to MaxTtl is probed.
					if (firstHop == 0) // look for route we know about for this target
					{
						for (var index = database.SampleSets.Count - 1; index >= 0; index--)
							if (database.SampleSets.CleanMemory[index].HideDevice.IsComplete)
							{
								candidateRoute = database.SampleSets.CleanMemory[index].HideDevice;
								firstHop = candidateRoute.Hosts.LastHopNumber + 1;
								break;
							}

						if (firstHop == 0)
							firstHop = Registry.MaxTtl + 1;
					}

					// Caps a stored route deeper than MaxTtl; tracingAllHops is true only when the
					// count sits at the cap.
					firstHop = Math.Min(firstHop, Registry.MaxTtl + 1); // protection
					tracingAllHops = firstHop == Registry.MaxTtl + 1;

					// If no complete trace exists, the newest stored trace, even an incomplete
					// one, still becomes the reference route.
					if (candidateRoute == null && database.SampleSets.Count > 0)
						candidateRoute = database.SampleSets.CleanMemory[database.SampleSets.Count - 1].HideDevice;

					if (candidateRoute != null)
					{
						lastRoute = candidateRoute;
						referenceRoute = ImageInfo.Copy(lastRoute);
					}
					else
					{
						referenceRoute = new ImageInfo();
					}

					// Every slot of this array becomes one probe, and its index is used as that
					// probe's hop key.
					packets = DatabaseStack.HideDevice(firstHop);
					trace = CreateTrace(referenceRoute, now, getTraceInterval.Invoke(), restart || exactHops);
				}

				var prepareTrace = atk;
				// let invoker know about trace's date/time
				prepareTrace?.Invoke(new AspectDesigner { TraceDatime = trace.TraceDatime, TraceInterval = trace.TraceInterval });
				// The Registry is sized from the packet count and keyed by TraceDatime, which is
				// also the time stamped on each packet below.
				var added = traces.TryAdd(trace.TraceDatime, new Registry(trace, lastRoute, (ushort)packets.Length,
					tracingAllHops));
				// A zero or negative configured delay falls back to the delay the caller passed
				// in.
				var newInterHopDelay = settings.InterHopDelay <= TimeSpan.Zero ? interHopDelay : settings.InterHopDelay;
				// initialize packets
				for (ushort key = 0; key < packets.Length; key++)
				{
					var packet = new PacketInformation(collectorId, trace.TraceDatime, knownHosts.TargetHost.IPAddress,
						settings.PingTypeID, key, settings.PacketSize, settings.Timeout,
						newInterHopDelay, settings.TosDSCPHeaderByte,
						settings.GetCargoValue(), settings.AllowPacketFragmentation, settings.NetworkInterface)
					{ GeneratorSettings = settings.PacketGenSettings };
					packets[key] = packet;
				}

				getTraceInterval.Invoke();
				// Slot 0 becomes the probe aimed at the target itself; CopyPage stores its reply
				// in Results[0] rather than at a hop.
				packets[0].MakeTargetProbe();
				invoker.QueuePackets(packets);

				if (getStatus.Invoke() != CollectorStatus.Paused && !stopped
				) // CollectorStatus can change as above method may not return for a while
				{
					// The follow-up run reuses firstHop as its hop count and fires one trace
					// interval after the time OrderXmlFile stamps.
					var startTrace = OrderXmlFile(false);
					startTrace.MostRecentHopCount = firstHop;
					startTrace.When += getTraceInterval.Invoke().Ticks;
					invoker.ScheduleTrace(startTrace);
				}
			}
			catch (Exception ex)
			{
				HideDevice.Invoke(ex);
			}
		}

		public ActivatorList OrderXmlFile(bool isStartTrace)
		{
			// Builds the scheduling request that calls back into ExtractEditor.
			// ForcePausedTreshold is derived from UTC now and three trace intervals, so a 2-second
			// interval gives a 6-second span.
			return new ActivatorList
			{
				IsStartTrace = isStartTrace,
				Callback = new ActivatorStack(ExtractEditor),
				CollectorID = collectorId,
				TraceInterval = getTraceInterval.Invoke(),
				MostRecentHopCount = Registry.MaxTtl,
				When = DateTime.Now.Ticks,
				ForcePausedTreshold = OutlineSite.HideDevice(DateTime.UtcNow, TimeSpan.FromMilliseconds(getTraceInterval.Invoke().TotalMilliseconds * 3))
			};
		}

		/// <summary>
		/// Walks hops 1 to upToHop-1 that have a stored result. A hop is filled when
		/// DialogHelper.EnableEditor accepts the result's response time and the hop either has no
		/// latency yet or DialogHelper.ExtractEditor accepts the existing one.
		/// </summary>
		private void FillMissingHops(Registry entry, ushort upToHop, ref List<PendingHop> pendingHops)
		{
			for (ushort hop = 1; hop < upToHop && hop < entry.Results.Length; hop++)
				if (entry.Results[hop] != null && DialogHelper.EnableEditor(entry.Results[hop].ResponseTime))
					if (!entry.HostLatencies.ContainsKey(hop) ||
						DialogHelper.ExtractEditor(entry.HostLatencies[hop]))
					{
						// add anonymous host at this hop
						if (!entry.TraceRoute.Hosts.HasHostAtHop(hop))
						{
							// A hop with no host gets the shared empty host, and latencies are
							// resynced before the value is written.
							entry.TraceRoute.Hosts.Set(hop, knownHosts.EmptyHost);
							entry.SyncHostLatencies();
						}

						entry.HostLatencies[hop] = entry.Results[hop].ResponseTime;
						// The list is created lazily; CopyPage reports the collected hops after it
						// releases the database lock.
						if (pendingHops == null)
							pendingHops = new List<PendingHop>();
						pendingHops.Add(new PendingHop
						{
							Hop = hop,
							Source = entry
						});
					}
		}

		/// <summary>
		/// Handles one probe reply or timeout. Under the database lock it updates the packet's
		/// trace entry, copies the reply to other traces, and finalizes or extends a complete
		/// trace. It then reports pending hops, completion events and this hop's result.
		/// </summary>
		public void CopyPage(PacketInformation packet)
		{
			try
			{
				List<PendingHop> pendingHops = null;
				var resultHop = packet.Hop;
				var reportResult = true;
				OutlineSerializer completedTrace = WindowSet.Value;
				Registry data;
				lock (database)
				{
					// A reply for a trace that has already completed or been dropped is ignored.
					if (!traces.TryGetValue(packet.TraceDateTime, out data))
						return;

					// An ignore packet discards the whole trace, so its remaining replies are
					// dropped by the lookup above.
					if (packet.IsIgnore)
					{
						var removed = traces.TryRemove(data.Trace.TraceDatime, out data);
						return;
					}

					// The trace is added to the stored sample sets when its first handled reply
					// arrives, and only once.
					if (!data.AddedToEntities)
					{
						var added = database.SampleSets.AddTrace(data.Trace);
						data.AddedToEntities = true;
					}

					// The OR makes the flag stick: one refused packet marks the whole trace.
					data.PacketsWereRefused |= packet.IsNotParticipating;
					if (packet.IsTargetProbe)
						data.Results[0] = new Registry.HopResult
						{
							Address = packet.ReplyAddress,
							ResponseTime = packet.Latency
						}; // for trace copy
					else if (data.Results.Length > packet.Hop)
						data.Results[packet.Hop] = new Registry.HopResult // for trace copy
						{
							Address = packet.ReplyAddress,
							ResponseTime = packet.Latency
						};
					else
						return; // happens for some bizzare reason

					// set median for TRGT_PROBE packets (which don't have hop numbers) immediately
					if (packet.IsTargetProbe)
					{
						// Only a reply from the target's own IP counts as its latency; any other
						// reply stores DialogHelper.aqm.
						if (packet.IsTargetIP)
							data.TargetProbeResult = packet.Latency;
						else // e.g. destination unreachable
							data.TargetProbeResult = DialogHelper.aqm;

						// Until the target's hop is known there is nowhere to place the probe
						// result, so reporting waits; the target-IP branch later writes it at that
						// hop.
						if (data.HasTargetPositioningHop)
						{
							data.HostLatencies[data.TargetPositioningHop] =
								data.TargetProbeResult;
							resultHop = data.TargetPositioningHop;
						}
						else
						{
							reportResult = false;
						}
					}
					// for timeout packets or not participating packets accounted for target, store last response and outbound IP Address
					else if (packet.IsTimeoutOrNotParticipating)
					{
						// A timeout below the deepest responding hop becomes an empty host with
						// this latency; a deeper one is only stored in Results.
						if (packet.Hop <= data.LastRespondingHop)
						{
							if (!data.TraceRoute.Hosts.HasHostAtHop(packet.Hop))
							{
								data.TraceRoute.Hosts.Set(packet.Hop, knownHosts.EmptyHost);
								data.SyncHostLatencies();
							}

							data.HostLatencies[packet.Hop] = packet.Latency;
						}
						else
						{
							reportResult = false;
						}
					}
					else
					{
						// A reply at the deepest responding hop fills any gaps below it from
						// stored results.
						if (packet.Hop == data.LastRespondingHop)
							FillMissingHops(data, data.LastRespondingHop, ref pendingHops);

						// see if this IP is our target's IP Address
						if (packet.IsTargetIP)
						{
							// If any shallower hop already answered from the target address, this
							// deeper target reply is not reported.
							for (var hop = 1;
								hop < data.Results.Length;
								hop++) // never interested in whatever happens to be 1st, 2nd or other hops that reply from the target IP
								if (data.Results[hop] != null &&
									data.Results[hop].Address.Equals(packet.TargetAddress))
									if (hop < packet.Hop)
									{
										reportResult = false;
										break;
									}

							// A reply deeper than the current target hop is dropped, so the
							// shallowest target reply wins.
							if (!reportResult || packet.Hop > data.TargetPositioningHop
							) // honor earliest response from target, ignore subsequent responses
							{
								reportResult = false;
							}
							else
							{
								// Makes this hop the last one: the target host is moved here and
								// all deeper hosts are cut off.
								data.TargetPositioningHop = packet.Hop;
								data.Trace.TargetPositionerResponded = true;
								data.TraceRoute.Hosts[packet.Hop] = knownHosts.TargetHost;
								data.TraceRoute.Hosts.RemoveHostsNotAtHop(knownHosts.TargetHost,
									packet.Hop); // in case earlier anonymous host was added to hosts
								data.TraceRoute.Hosts.ShortenToHop(packet.Hop);

								if (data.DoingRouteDiscovery)
									ReportTargetHop(data);

								data.SyncHostLatencies();

								// Without a target-probe result the hop gets no latency yet; the
								// later target-probe reply writes and reports it.
								if (!data.HasTargetProbeResult)
								{
									reportResult = false;
								}
								else
								{
									data.HostLatencies[packet.Hop] =
										data.TargetProbeResult; // write data to database now, write to trace list will be performed after this
								}
							}
						}
						else if (data.TraceRoute.Hosts.HasHostAtHop(packet.Hop) &&
								 data.TraceRoute.Hosts[packet.Hop].EnableEditor(packet.ReplyAddress))
						{
							data.HostLatencies[packet.Hop] = packet.Latency;
						}
						else
						{
							// look for a known route that has this reply at this hop
							var candidateHosts = data.TraceRoute.Hosts.Copy();
							// Builds a candidate route with the new address at this hop so it can
							// be matched against recently completed routes.
							candidateHosts[packet.Hop] = new ActionTable(string.Empty, packet.ReplyAddress, ReferenceService.keywordsInitialized) { HostID = 1 };
							var knownRoute = FindBestRoute(candidateHosts);
							if (knownRoute != null)
							{
								data.Trace.HideDevice = ImageInfo.Copy(knownRoute);
								data.SyncHostLatencies();
							}

							// The adopted route is trusted only if its host at this hop matches
							// the reply; otherwise the host is looked up or created and moved to
							// this hop.
							if (knownRoute != null &&
								data.TraceRoute.Hosts.TryGetHost(packet.Hop, out ActionTable existingHost) &&
								existingHost.EnableEditor(packet.ReplyAddress))
							{
								data.HostLatencies[packet.Hop] = packet.Latency;
							}
							else
							{
								var matching = data.FindHostsWithAddress(packet.ReplyAddress);
								var host = knownHosts.GetOrAddHost(hostLookup, string.Empty, packet.ReplyAddress, string.Empty, matching);
								data.TraceRoute.Hosts[packet.Hop] = host;
								data.TraceRoute.Hosts.RemoveHostsNotAtHop(host, packet.Hop);
								data.HostLatencies[packet.Hop] = packet.Latency;
								data.SyncHostLatencies();
							}
						}
					}

					// copy this response to other traces underway
					CopyToOtherTraces(data, packet);

					// Checks the finished trace, then either probes deeper or finalizes it. A
					// timeout extension is first considered only when the target never answered,
					// MaxTtl was not reached and the last host is not the target.
					if (data.IsComplete)
					{
						// target response wasn't encountered
						var alternateFoundableTimeout = !data.HasTargetPositioningHop &&
														!data.ReachedMaxTtl &&
														data.TraceRoute.Hosts.LastHost != knownHosts.TargetHost;

						// With no target hop, and a probe result that DialogHelper.EnableEditor
						// rejects, the route decides. A route no recent route matches is probed
						// deeper unless MaxTtl was reached.
						if (!alternateFoundableTimeout &&
							!DialogHelper.EnableEditor(data.TargetProbeResult) &&
							!data.HasTargetPositioningHop)
						{
							var sameHosts = data.MatchingRoute?.Hosts.HasSameHosts(data.TraceRoute.Hosts);
							var newRoute = !sameHosts.GetValueOrDefault();
							if (newRoute && FindBestRoute(data.TraceRoute.Hosts) != null)
								newRoute = false;

							if (newRoute && !data.ReachedMaxTtl)
							{
								alternateFoundableTimeout = true;
							}
							else
							{
								var traceTime =
									ImageSet.HideDevice(data.Trace.TraceDatime, lastTimeoutTrace);
								// A route already seen is re-probed at most once per 15 seconds,
								// and only if four recent traces show the same hosts with no
								// target reply.
								if (traceTime.TotalSeconds >= 15) // only once every 15 seconds
								{
									// grab 4 most recent complete traces
									var recentTraces = GetRecentTraces(data.Trace.TraceDatime, 4);
									if (recentTraces.Count >= 4)
										if (recentTraces.All(recent =>
											recent.HideDevice.Hosts.HasSameHosts(data.TraceRoute.Hosts) &&
											!recent.TargetPositionerResponded))
											if (!data.ReachedMaxTtl) // only initiate one time-out
											{
												lastTimeoutTrace = data.Trace.TraceDatime;
												alternateFoundableTimeout = true;
											}
								}
							}
						}

						// Refused packets block extension so that shifting hosts cannot keep the
						// trace growing.
						if (data.PacketsWereRefused) // clear it if hosts oscillate so target isn't found
							alternateFoundableTimeout = false;

						// Extensions run in batches of at most five hops, limited to MaxTtl. With
						// Results.Length 28 and a MaxTtl of 30, three probes are queued for hops
						// 28 to 30.
						if (alternateFoundableTimeout && data.Results.Length < Registry.MaxTtl
						) // add places for more hops
						{
							if (data.TraceRoute.Hosts.LastHost == knownHosts.TargetHost
							) // tracing target, hide it
								data.TraceRoute.Hosts.Remove(data.TraceRoute.Hosts.LastHopNumber);
							var hostCount = Math.Min(5,
								Registry.MaxTtl - data.Results.Length + 1);
							var morePackets = DatabaseStack.HideDevice(hostCount);

							var setting = getSettings.Invoke();
							for (ushort key = 0; key < hostCount; key++)
								morePackets[key] =
									new PacketInformation(collectorId, packet.TraceDateTime, knownHosts.TargetHost.IPAddress,
										setting.PingTypeID, (ushort)(data.Results.Length + key),
										setting.PacketSize, setting.Timeout, setting.InterHopDelay,
										setting.TosDSCPHeaderByte, setting.GetCargoValue(),
										setting.AllowPacketFragmentation, setting.NetworkInterface)
									{ GeneratorSettings = setting.PacketGenSettings };

							data.GrowResults(hostCount);
							invoker.QueuePackets(morePackets);
						}
						else
						{
							// target not found: write "no response" for it and end current trace
							if (!data.HasTargetPositioningHop)
							{
								// The target is placed at the last hop if it is already there,
								// else one hop deeper, and it gets the target-probe result.
								data.Trace.TargetPositionerResponded = false;
								ushort hop;
								if (data.TraceRoute.Hosts.LastHost == knownHosts.TargetHost
								) // such packets get interpreted as being from target
								{
									hop = data.TraceRoute.Hosts.LastHopNumber;
								}
								else // assume target is last hop + 1
								{
									hop = (ushort)(data.TraceRoute.Hosts.LastHopNumber + 1);
									data.TraceRoute.Hosts.Set(hop, knownHosts.TargetHost);
									data.SyncHostLatencies();
								}

								data.HostLatencies[hop] = // route didn't discover
									data.TargetProbeResult; // add to traced list now
								data.TargetPositioningHop = hop;
								resultHop = hop; // save to database below
								reportResult = true;
							}

							// Hosts are put in order and gaps up to the target hop are filled
							// before the route is matched or stored.
							data.TraceRoute.Hosts.FixDuplicateOrdering();

							FillMissingHops(data, data.TargetPositioningHop,
								ref pendingHops);

							var routeRoutes = FindBestRoute(data.TraceRoute.Hosts);
							if (routeRoutes != null)
							{
								data.Trace.HideDevice = ImageInfo.Copy(routeRoutes);
								data.SyncHostLatencies();
							}

							// The stored route replaces the trace's own, and CreatedNewRoute
							// records whether FindOrAddRoute had to add it.
							var referenceRoute = database.Routes.FindOrAddRoute(data.TraceRoute, out var routeExisted);
							data.CreatedNewRoute = !routeExisted;
							data.Trace.HideDevice = referenceRoute;
							data.Trace.IsComplete = true;
							// Removing the entry makes later replies for this trace fall out at
							// the first lookup.
							var trace = traces.TryRemove(packet.TraceDateTime, out var removedEntry);
							completedTrace = data.Trace;
						}
					}
				}

				// Runs after the lock is released, so hop reports and event handlers never run
				// while the database lock is held.
				pendingHops?.ForEach(ReportPendingHop);
				// The finished route goes to the front of the recent-route list before the
				// completion events are raised.
				if (completedTrace != null)
				{
					SearchStore(completedTrace.HideDevice);
					JoinBookmark?.Invoke(this, completedTrace);
					EnableEditor?.Invoke(completedTrace, data.CreatedNewRoute);
				}

				// resultHop is the packet's hop, or the target hop when the target's latency was
				// just written.
				if (reportResult)
					ReportHopResult(data.Trace, resultHop);
			}
			catch (Exception ex)
			{
				HideDevice.Invoke(ex);
			}
		}

		/// <summary>
		/// Stops probes deeper than the target hop and shrinks the result slots to match.
		/// </summary>
		private void ReportTargetHop(Registry entry)
		{
			var hop = entry.TargetPositioningHop;
			invoker.DropProbesBeyondHop(collectorId, entry.Trace.TraceDatime, hop);
			entry.ResizeResults(hop);
		}

		/// <summary>
		/// Among recent routes that Match the given hosts, returns the one with the most responsive
		/// hosts, but only if it has strictly more than the input. If the input has 5 and matches
		/// have 5, 7 and 7, the first route with 7 wins; if none has more, the initial value is
		/// returned.
		/// </summary>
		private ImageInfo FindBestRoute(RouteHosts routeHosts)
		{
			lock (recentRoutes)
			{
				var bestRoute = QueueTable.keywordsInitialized;
				var bestResponsive = routeHosts.ResponsiveHosts;
				foreach (var atomicrouteRoute in recentRoutes)
				{
					if (atomicrouteRoute.Hosts.Matches(routeHosts))
					{
						// must include anonymous hosts to be considered
						// OK if actual hosts are tapering off
						var responsive = atomicrouteRoute.Hosts.ResponsiveHosts;
						if (responsive > bestResponsive)
						{
							bestRoute = atomicrouteRoute;
							bestResponsive = responsive;
						}
					}
				}

				return bestRoute;
			}
		}

		/// <summary>
		/// Keeps recentRoutes as a most-recent-last list: an earlier copy of the route (compared
		/// with ==) is removed, the route is appended, and the oldest entries are dropped beyond
		/// 100.
		/// </summary>
		public void SearchStore(ImageInfo route)
		{
			lock (recentRoutes)
			{
				// A route already at the end needs no change; the loop below then starts one
				// position before the end.
				if (recentRoutes.Count > 0 && recentRoutes[recentRoutes.Count - 1] == route)
					return;

				for (var index = recentRoutes.Count - 2; index >= 0; index--)
					if (recentRoutes[index] == route)
					{
						recentRoutes.RemoveAt(index);
						break;
					}

				recentRoutes.Add(route);
				while (recentRoutes.Count > 100)
					recentRoutes.RemoveAt(0);
			}
		}

		/// <summary>
		/// Collects up to count traces that pass DiskInfo.HideDevice against before, newest first.
		/// In-flight traces come first, then stored sample sets are scanned newest to oldest.
		/// </summary>
		private List<OutlineSerializer> GetRecentTraces(DateTime before, int count)
		{
			// cache prior traces (important if they're all stored in a database!)
			var trace = traces.Where(pair => DiskInfo.HideDevice(pair.Value.Trace.TraceDatime, before))
				.OrderByDescending(pair => pair.Value.Trace.TraceDatime)
				.Select(pair => pair.Value.Trace)
				.Take(count)
				.ToList();

			// Reads the sample sets without taking the database lock; its only caller already
			// holds it.
			for (var index = database.SampleSets.CleanMemory.Count - 1; index >= 0; index--)
			{
				if (trace.Count >= count)
					break;

				var outline = database.SampleSets.CleanMemory[index];
				if (DiskInfo.HideDevice(outline.TraceDatime,
					before)) // prevents newer traces being included
				{
					// A stored trace is added only if it also passes DiskInfo.HideDevice against
					// the last trace collected.
					var lastOutline = trace.LastOrDefault();
					if (lastOutline != null)
						if (!DiskInfo.HideDevice(outline.TraceDatime, lastOutline.TraceDatime))
							continue;

					trace.Add(outline);
				}
			}

			return trace;
		}

		/// <summary>
		/// Shares a reply with other in-flight traces that have no result at that hop; only their
		/// host lists change, never their Results. Replies from the target and target probes are
		/// not shared.
		/// </summary>
		private void CopyToOtherTraces(Registry source, PacketInformation packet)
		{
			if (!packet.IsTargetIP &&
				!packet.IsTargetProbe) // ignore responses from target IP on nonroute-disovery traces
				foreach (var atomicroute in traces.Values)
					if (atomicroute != source)
						if (atomicroute.Results.Length > packet.Hop)
							if (atomicroute.Results[packet.Hop] ==
								null) // no response exists for this hop
							{
								// timeout at a hop without host: add anonymous host only below the other trace's hop
								if (packet.IsTimeoutOrNotParticipating &&
									!atomicroute.TraceRoute.Hosts.HasHostAtHop(packet.Hop))
								{
									// A timeout is copied as an empty host only when the other
									// trace has a reply deeper than this hop.
									if (atomicroute.LastRespondingHop <= packet.Hop)
										continue;
									atomicroute.TraceRoute.Hosts[packet.Hop] = knownHosts.EmptyHost;
									atomicroute.SyncHostLatencies();
									continue;
								}

								// Copying stops when the other trace already has a host at this
								// hop and the packet timed out, or when any hop holds different
								// hosts with known addresses in the two traces. So timeouts never
								// reach the host assignment below.
								var tryHop = true;
								foreach (var atomicroutePre in atomicroute
									.TraceRoute
									.Hosts) // if not matching exact IPs at same hop don't copy this hop
									if (atomicroutePre.Key == packet.Hop && packet.IsTimeoutOrNotParticipating)
									{
										// don't copy if new route has timeout and this one has a host (it must have timed out)
										tryHop = false;
										break;
									}
									else if (source.TraceRoute.Hosts.TryGetHost(atomicroutePre.Key, out ActionTable host)
									) // don't try to match timed out hosts
									{
										if (host != atomicroutePre.Value &&
											IpAddressExtension.IsNotNull(host.IPAddress) &&
											IpAddressExtension.IsNotNull(atomicroutePre.Value.IPAddress))
										{
											tryHop = false;
											break;
										}
									}

								// A host is assigned only when the other trace has none at this
								// hop or its host does not match the reply address.
								if (tryHop && (!atomicroute.TraceRoute.Hosts.HasHostAtHop(packet.Hop) ||
											   atomicroute.TraceRoute.Hosts[packet.Hop] == null ||
											   !atomicroute.TraceRoute.Hosts[packet.Hop].EnableEditor(packet.ReplyAddress)))
								{
									var matching = atomicroute.FindHostsWithAddress(packet.ReplyAddress);
									var newHost = knownHosts.GetOrAddHost(hostLookup, string.Empty, packet.ReplyAddress, string.Empty, matching); // memory use optimization - same hostID and host object used at same hop #
									atomicroute.TraceRoute.Hosts[packet.Hop] = newHost;
									atomicroute.SyncHostLatencies();
									atomicroute.TraceRoute.Hosts.RemoveHostsNotAtHop(newHost,
										packet.Hop); // if new data changes earlier route so it no longer matches new one
									atomicroute.SyncHostLatencies();
								}
							}
		}

		/// <summary>
		/// Reports one hop's latency via atl, skipping hops without a host. The route's host IDs go
		/// along only when the trace time passes LineLoader.HideDevice against the last reported
		/// route time and the IDs differ from the last sent.
		/// </summary>
		private void ReportHopResult(OutlineSerializer trace, ushort hop)
		{
			if (atl == null || !trace.HideDevice.Hosts.HasHostAtHop(hop))
				return;

			var host = trace.HideDevice.Hosts[hop];
			var quote = new MemoryHelper(collectorId, host.HostID, trace.TraceDatime);
			quote.HopNumber = hop;
			quote.TraceInterval = trace.TraceInterval;
			quote.TraceComplete = trace.IsComplete;
			quote.Latency = trace.HostLatencies[hop];
			var route = trace.HideDevice.Hosts.GetHostIDs();
			var since = LineLoader.HideDevice(trace.TraceDatime, lastRouteTime);
			if (since)
			{
				if (RouteChanged(route))
				{
					quote.RouteHosts = route;
					lastRouteHosts = quote.RouteHosts;
					lastRouteTime = trace.TraceDatime;
				}
			}

			atl.Invoke(quote);
		}

		/// <summary>
		/// Lists differing in length count as changed: [3,5,9] after [3,5] is a change, and the
		/// first report with nothing sent before is always one.
		/// </summary>
		private bool RouteChanged(int[] route)
		{
			if (lastRouteHosts == null || lastRouteHosts.Length != route.Length)
				return true;
			for (var index = 0; index < lastRouteHosts.Length; index++)
				if (lastRouteHosts[index] != route[index])
					return true;
			return false;
		}

		/// <summary>
		/// Adapter for List.ForEach so pending hops are reported like any other hop result.
		/// </summary>
		private void ReportPendingHop(PendingHop pending)
		{
			ReportHopResult(pending.Source.Trace, pending.Hop);
		}

		/// <summary>
		/// Pairs a hop with its trace entry so hops filled under the lock can be reported after it
		/// is released.
		/// </summary>
		private class PendingHop
		{
			public ushort Hop;
			public Registry Source;
		}
	}
}
