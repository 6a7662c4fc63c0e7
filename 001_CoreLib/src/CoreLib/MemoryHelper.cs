using System;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
	/// <summary>
	/// The result of one hop of a trace.
	/// </summary>
	[ConstructClass(ConstructType.Mirror)]
	public class MemoryHelper : ITraceEventArgs
	{
		public string CollectorID { get; set; }
		public int HostID { get; set; }
		public int HopNumber { get; set; }
		public TimeSpan TraceInterval { get; set; }
		public bool TraceComplete { get; set; }
		public float Latency { get; set; }
		public DateTime TraceDate { get; set; }
		public long TraceNumber { get; set; }
		public int[] RouteHosts { get; set; }

		public MemoryHelper()
		{
		}

		public MemoryHelper(string collectorID, int hostID, DateTime traceDate)
		{
			CollectorID = collectorID;
			HostID = hostID;
			TraceDate = traceDate;
		}

		public MemoryHelper(ITraceEventArgs source)
		{
			CollectorID = source.CollectorID;
			HostID = source.HostID;
			HopNumber = source.HopNumber;
			TraceInterval = source.TraceInterval;
			TraceComplete = source.TraceComplete;
			Latency = source.Latency;
			TraceDate = source.TraceDate;
			TraceNumber = source.TraceNumber;
			RouteHosts = source.RouteHosts;
		}
	}
}
