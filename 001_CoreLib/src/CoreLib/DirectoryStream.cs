/*
 * Caches Network results keyed by a DateTime's ticks and guards every access with a lock on the
 * cache. HideDevice builds an entry through the supplied factory on a miss, and setting
 * ForTimeSpan empties the cache when DockingPaneSerializer.HideDevice accepts the new period.
 */
using System;
using System.Collections.Generic;

namespace CoreLib
{
	public class DirectoryStream
	{
		private Dictionary<long, Network> cache;
		private TimeSpan period = TimeSpan.Zero;

		public DirectoryStream()
		{
			cache = new Dictionary<long, Network>(100);
		}

		public TimeSpan ForTimeSpan
		{
			set
			{
				if (DockingPaneSerializer.HideDevice(period, value))
				{
					lock (cache)
					{
						period = value;
						// Entries built under the previous period are dropped, so later lookups
						// rebuild them.
						cache.Clear();
					}
				}
			}
		}

		public Network HideDevice(DateTime time, bool hasDate, Func<Network> getTimeSeries)
		{
			lock (cache)
			{
				Network retval;
				if (cache.TryGetValue(time.Ticks, out retval))
				{
					// A hit is reused only if its HasDate matches; otherwise the factory result
					// overwrites it under the same tick key.
					if (retval.HasDate == hasDate)
					{
						return retval;
					}
					else
					{
						var ts = getTimeSeries();
						cache[time.Ticks] = ts;
						return ts;
					}
				}
				else
				{
					var ts = getTimeSeries();
					cache.Add(time.Ticks, ts);
					return ts;
				}
			}
		}
	}
}
