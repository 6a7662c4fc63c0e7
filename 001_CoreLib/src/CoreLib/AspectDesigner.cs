/*
 * A mirror-constructed carrier for a started trace's start time, interval and collector id, all
 * set through properties.
 */
using System;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
	[ConstructClass(ConstructType.Mirror)]
	public class AspectDesigner : INextTraceStartedEventArgs
	{
		public DateTime TraceDatime
		{
			get; set;
		}

		public TimeSpan TraceInterval
		{
			get; set;
		}

		public string CollectorID
		{
			get; set;
		}

		public AspectDesigner()
		{
		}
	}
}
