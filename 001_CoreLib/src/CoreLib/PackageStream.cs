/*
 * Event data about one hop of a trace: the trace number, hop number, host information, latency and
 * whether the trace completed.
 */
using System;

namespace CoreLib
{
	public class PackageStream : EventArgs
	{
		public int TraceNum
		{
			get; set;
		}

		public ViewStream HostInfo
		{
			get; set;
		}

		public byte HopNum
		{
			get; set;
		}

		public float Latency
		{
			get; set;
		}

		public bool TraceComplete
		{
			get; set;
		}
	}
}
