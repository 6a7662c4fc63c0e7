/*
 * Records one trace against a target route. It keeps the trace time, interval, status flags and a
 * DirectoryManager of per-hop latencies that starts empty for the route's hosts. Assigning
 * HideDevice keeps each route's Popularity equal to the number of traces pointing at it, lowering
 * the old route's count and raising the new one's. Latency lookups first map a host to its hop
 * number through the route's hosts, then read that hop's entry under a lock on the latency store.
 */
using System;
using System.Collections.Concurrent;

namespace CoreLib
{
	public class OutlineSerializer
	{
		private long traceNumber;
		private int dbID;
		private ImageInfo hideDevice;
		private bool routeChanged;
		private bool isComplete;
		private bool isStartTrace;
		private bool targetPositionerResponded; //target positioner data responsed
		private DateTime traceDatime;
		private TimeSpan traceInterval;
		private DirectoryManager hostLatencies;

		public OutlineSerializer()
		{
		}

		public OutlineSerializer(bool isStartTrace, DateTime traceDatime, TimeSpan traceInterval, ImageInfo targetRoute)
		{
			if (targetRoute == null)
				throw new Exception(ScreenCore.Find(342)); //"targetRoute is null"
			// An Unspecified time is treated as UTC and any other non-UTC kind throws, so this
			// constructor stores only UTC times.
			if (traceDatime.Kind == DateTimeKind.Unspecified)
				traceDatime = DateTime.SpecifyKind(traceDatime, DateTimeKind.Utc);
			if (traceDatime.Kind != DateTimeKind.Utc)
				throw new Exception(string.Format(ScreenCore.Find(348), traceDatime.Kind));

			IsStartTrace = isStartTrace;
			TraceDatime = traceDatime;
			TraceInterval = traceInterval;
			// This goes through the HideDevice setter, so the route's Popularity rises by one; the
			// single-argument constructor assigns the field directly and leaves Popularity
			// unchanged.
			HideDevice = targetRoute;

			this.hostLatencies = DirectoryManager.CreateEmpty(targetRoute.Hosts);
		}

		public OutlineSerializer(ImageInfo targetRoute)
		{
			if (targetRoute == null)
				throw new Exception(ScreenCore.Find(338)); //"targetRoute is null"
			IsStartTrace = false;
			TraceDatime = DateTime.MinValue;
			TraceInterval = TimeSpan.Zero;
			this.hideDevice = targetRoute;
			this.hostLatencies = DirectoryManager.CreateEmpty(targetRoute.Hosts);
		}

		public long TraceNumber
		{
			get { return traceNumber; }
			set { traceNumber = value; }
		}

		public int DbID
		{
			get { return dbID; }
			set { dbID = value; }
		}

		public ImageInfo HideDevice
		{
			get { return hideDevice; }
			set
			{
				// Returning early when the same route is reassigned stops it from being counted
				// twice.
				if (this.hideDevice == value)
					return; //same as target route

				if (this.hideDevice != null) //if it is in a route
					this.hideDevice.Popularity--; //old count subtract 1

				this.hideDevice = value;

				// The new value must not be null, because it is dereferenced here to raise its
				// Popularity.
				this.hideDevice.Popularity++;
			}
		}

		public bool RouteChanged
		{
			get { return routeChanged; }
			set { routeChanged = value; }
		}

		public bool IsComplete
		{
			get { return isComplete; }
			set { isComplete = value; }
		}

		public bool IsStartTrace
		{
			get { return isStartTrace; }
			set { isStartTrace = value; }
		}

		public bool TargetPositionerResponded
		{
			get { return targetPositionerResponded; }
			set { targetPositionerResponded = value; }
		}

		public DateTime TraceDatime
		{
			get { return traceDatime; }
			set { traceDatime = value; }
		}

		public TimeSpan TraceInterval
		{
			get { return traceInterval; }
			set { traceInterval = value; }
		}

		public DirectoryManager HostLatencies
		{
			get { return hostLatencies; }
			set { hostLatencies = value; }
		}

		/// <summary>
		/// Returns false with a latency of 0 when the host is not on the route or its hop has no
		/// recorded latency.
		/// </summary>
		public bool TryGetHostLatency(ActionTable host, out float latency)
		{
			ushort hop;
			if (HideDevice.Hosts.TryGetHopNumber(host, out hop))
			{
				lock (HostLatencies)
				{
					if (HostLatencies.TryGetValue(hop, out latency))
					{
						return true;
					}
				}
			}

			latency = 0f;
			return false;
		}

		/// <summary>
		/// On either miss this falls back to DialogHelper.logID instead of reporting failure, and
		/// it holds the lock during the hop lookup as well.
		/// </summary>
		public float GetHostLatency(ActionTable host)
		{
			lock (HostLatencies)
			{
				ushort hop;
				if (HideDevice.Hosts.TryGetHopNumber(host, out hop))
				{
					float latency;
					if (HostLatencies.TryGetValue(hop, out latency))
						return latency;
					else
						return DialogHelper.logID;
				}
				else
					return DialogHelper.logID;
			}
		}

		public string UnregisterServer(ushort hop)
		{
			return DialogHelper.HideProcess(HostLatencies[hop], 2, ScreenCore.Find(254), LineQueue.keywordsInitialized);
		}

		/// <summary>
		/// Once the trace is marked complete, setting a latency throws, so a finished trace keeps
		/// its hop data fixed.
		/// </summary>
		private void LoadPackage(ushort hop, float latency)
		{
			if (IsComplete)
				throw new Exception(string.Format(ScreenCore.Find(415), hop)); //"This queue task is comlete. hop:{0}"

			HostLatencies.SetLatency(hop, latency);
		}
	}
}
