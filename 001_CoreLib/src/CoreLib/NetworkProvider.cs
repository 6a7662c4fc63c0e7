/*
 * Turns stored sample sets into time buckets for one host between two times. Inside a lock on the
 * database it calls EnsureSampleRangeLoaded and then widens the index range so that whole rounded
 * intervals are included at both ends. When jitter is requested, it records the absolute latency
 * change between consecutive samples. It then walks the samples from newest to oldest, grouping
 * them into DatabaseSerializer buckets by an interval number measured from endTime. Each bucket's
 * jitter is the mean of those changes over a window of at least 16 samples ending at the bucket's
 * newest sample.
 */
using System;
using System.Collections.Generic;

using Utils;

namespace CoreLib
{
	public static class NetworkProvider
	{
		public static Seldevel.Model.IDataPointBuckets HideDevice(DirectorySet sampleSource, DatabaseManager database, int hostId, DateTime startTime, DateTime endTime, long interval, bool calculateJitter)
		{
			// The value 16 matches the look-back used for jitterStart and the minimum jitter
			// window below.
			int padding = calculateJitter ? 16 : 2;
			// All searches and reads happen under one lock on database, so the indices below stay
			// consistent with the data they index for any other code that locks the same object.
			lock (database)
			{
				sampleSource.EnsureSampleRangeLoaded(startTime, endTime, padding, -1);
				if (database.SampleSets.Count == 0)
				{
					return new PartitionFactory();
				}
				TimeSpan timeSpan = ImageSet.HideDevice(endTime, startTime);
				// The capacity is the expected number of buckets. For example, a span of 600 s in
				// ticks divided by an interval of 60 s in ticks gives 10.
				List<Seldevel.Model.IDataPointBucket> buckets = new List<Seldevel.Model.IDataPointBucket>((int)(timeSpan.Ticks / interval));
				int startIndex = database.SampleSets.BinarySearch(startTime);
				// A negative BinarySearch result is the complement of the insertion point.
				// Stepping back one moves to the sample before startTime; for example, ~(-4) = 3
				// becomes 2. At index 0 it stays at 0.
				if (startIndex < 0)
				{
					startIndex = ~startIndex;
					if (startIndex > 0)
					{
						startIndex--;
					}
				}
				int endIndex = database.SampleSets.BinarySearch(endTime);
				if (endIndex < 0)
				{
					endIndex = ~endIndex;
					if (endIndex > 0)
					{
						endIndex--;
					}
				}
				// Moves endIndex forward over the following samples whose time is still below
				// endTime.
				while (endIndex + 1 < database.SampleSets.Count)
				{
					DateTime dateTime = database.SampleSets.InsertBuilder[endIndex + 1];
					if (dateTime.Ticks >= endTime.Ticks)
					{
						break;
					}
					endIndex++;
				}
				long firstTicks = -1L;
				// Pulls startIndex back over the run of earlier samples that JoinBookmark rounds
				// to the same value as the sample just before startIndex. The loop stops at the
				// first different value, so the first interval is not cut part way.
				for (int j = startIndex - 1; j >= 0; j--)
				{
					DateTime dateTime = ProjectEventArgsStubResolver.JoinBookmark(database.SampleSets.InsertBuilder[j], interval);
					if (firstTicks == -1L)
					{
						firstTicks = dateTime.Ticks;
					}
					if (firstTicks != dateTime.Ticks)
					{
						break;
					}
					startIndex = j;
				}
				long lastTicks = -1L;
				// Does the same in the forward direction, taking in the samples after endIndex
				// that round to the same value as the first of them.
				for (int k = endIndex + 1; k < database.SampleSets.Count; k++)
				{
					DateTime dateTime = ProjectEventArgsStubResolver.JoinBookmark(database.SampleSets.InsertBuilder[k], interval);
					if (lastTicks == -1L)
					{
						lastTicks = dateTime.Ticks;
					}
					if (lastTicks != dateTime.Ticks)
					{
						break;
					}
					endIndex = k;
				}
				Dictionary<long, ushort> hostIndexByRoute = new Dictionary<long, ushort>();
				// A UnitNumber of int.MinValue does not match a computed unit number, so the first
				// processed sample opens a new bucket.
				DatabaseSerializer currentBucket = new DatabaseSerializer
				{
					UnitNumber = int.MinValue
				};
				float[] deltas = DiskSet.keywordsInitialized;
				int jitterStart = -1;
				if (calculateJitter)
				{
					// The range starts up to 16 samples before startIndex, so the earliest buckets
					// also have earlier deltas to average.
					jitterStart = Math.Max(0, startIndex - 16);
					deltas = ComponentDictionary.HideDevice(endIndex - jitterStart + 1);
					float previousLatency = -1f;
					for (int l = jitterStart; l <= endIndex; l++)
					{
						OutlineSerializer sampleSet = database.SampleSets.CleanMemory[l];
						ushort hostIndex;
						// A route is cached by RouteID only once it is complete. A hostIndex of 0
						// means TryGetHopNumber failed, and that case is then treated as having no
						// latency.
						if (!hostIndexByRoute.TryGetValue(sampleSet.HideDevice.RouteID, out hostIndex))
						{
							if (sampleSet.HideDevice.TryGetHopNumber(hostId, out hostIndex))
							{
								if (sampleSet.HideDevice.IsComplete)
								{
									hostIndexByRoute.Add(sampleSet.HideDevice.RouteID, hostIndex);
								}
							}
							else
							{
								hostIndex = 0;
								if (sampleSet.HideDevice.IsComplete)
								{
									hostIndexByRoute.Add(sampleSet.HideDevice.RouteID, hostIndex);
								}
							}
						}
						float latency;
						if (hostIndex == 0 || !sampleSet.HostLatencies.TryGetValue(hostIndex, out latency))
						{
							latency = DialogHelper.currentData;
						}
						// The delta stays NaN unless both this latency and the previous one are
						// non-negative, and the averaging step skips NaN entries. For example, 12
						// followed by 15 gives 3.
						float delta = float.NaN;
						if (latency >= 0f && previousLatency >= 0f)
						{
							delta = Math.Abs(latency - previousLatency);
						}
						previousLatency = latency;
						deltas[l - jitterStart] = delta;
					}
				}
				// Walking from newest to oldest means a bucket's first sample sets FirstLatency
				// and SampleSetIndexEnd, and the last sample visited leaves SampleSetIndexStart.
				for (int m = endIndex; m >= startIndex; m--)
				{
					OutlineSerializer sampleSet = database.SampleSets.CleanMemory[m];
					ushort hostIndex;
					if (!hostIndexByRoute.TryGetValue(sampleSet.HideDevice.RouteID, out hostIndex))
					{
						if (sampleSet.HideDevice.TryGetHopNumber(hostId, out hostIndex))
						{
							if (sampleSet.HideDevice.IsComplete)
							{
								hostIndexByRoute.Add(sampleSet.HideDevice.RouteID, hostIndex);
							}
						}
						else
						{
							hostIndex = 0;
							if (sampleSet.HideDevice.IsComplete)
							{
								hostIndexByRoute.Add(sampleSet.HideDevice.RouteID, hostIndex);
							}
						}
					}
					float latency;
					if (hostIndex == 0 || !sampleSet.HostLatencies.TryGetValue(hostIndex, out latency))
					{
						// A sample with no latency for the host is skipped if it is incomplete. A
						// complete one is added with DialogHelper.currentData as its latency.
						if (!sampleSet.IsComplete)
						{
							continue;
						}
						latency = DialogHelper.currentData;
					}
					timeSpan = ImageSet.HideDevice(endTime, ProjectEventArgsStubResolver.JoinBookmark(sampleSet.TraceDatime, interval));
					// This is integer division of the time span by the interval. For example, 150
					// s of ticks over a 60 s interval gives unit 2.
					int unitNumber = (int)(timeSpan.Ticks / interval);
					DatabaseSerializer bucket;
					if (unitNumber != currentBucket.UnitNumber)
					{
						currentBucket = new DatabaseSerializer
						{
							FirstLatency = latency,
							IsStartTrace = sampleSet.IsStartTrace,
							SampleSetIndexEnd = m,
							UnitNumber = unitNumber
						};
						bucket = currentBucket;
						buckets.Add(bucket);
					}
					else
					{
						bucket = currentBucket;
					}
					timeSpan = sampleSet.TraceInterval;
					// Every sample overwrites Period, so the value from the oldest sample in the
					// bucket remains, and it is never below interval.
					bucket.Period = Math.Max(timeSpan.Ticks, interval);
					bucket.EnableEditor(latency);
					bucket.IsStartTrace |= sampleSet.IsStartTrace;
					bucket.SampleSetIndexStart = m;
				}
				if (calculateJitter)
				{
					int bucketIndex = 0;
					while (bucketIndex < buckets.Count)
					{
						DatabaseSerializer bucket = WindowManager.HideDevice(buckets[bucketIndex]);
						// The window is at least 16 samples, or the bucket's index span if that is
						// larger. It is counted back from SampleSetIndexEnd and offset by
						// jitterStart; for example, with an end of 40 and jitterStart of 10 it
						// reads deltas[30], deltas[29] and so on.
						int sampleCount = Math.Max(16, bucket.SampleSetIndexEnd - bucket.SampleSetIndexStart);
						float sum = 0f;
						float count = 0f;
						for (int n = 0; n < sampleCount; n++)
						{
							int index = bucket.SampleSetIndexEnd - n - jitterStart;
							// Indices that fall outside deltas are skipped.
							if (index >= 0 && index < (int)OutlineType.HideDevice(deltas))
							{
								float value = deltas[index];
								if (!float.IsNaN(value))
								{
									sum += value;
									count += 1f;
								}
							}
						}
						// A bucket with no valid deltas gets a jitter of 0 instead of a division
						// by zero.
						bucket.Jitter = ((count == 0f) ? 0f : (sum / count));
						bucketIndex++;
					}
				}
				return new PartitionFactory(buckets);
			}
		}
	}
}
