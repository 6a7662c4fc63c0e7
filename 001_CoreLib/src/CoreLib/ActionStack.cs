/*
 * Keeps one session's QueueService samples in a SortedList keyed by timestamp, so a sample whose
 * timestamp is already present replaces the older entry. Update merges new samples, records the
 * last requested start and end times and then trims. GetSamples returns the entries that pass two
 * checks against the given range. Trim drops entries from either end while a check against the
 * recorded times holds. All three lock on the instance, and Update and GetSamples refresh
 * LastUsedTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    class ActionStack
    {
        /// <summary>
        /// Sorted by key, so Trim only needs to look at the first and last entries.
        /// </summary>
        private readonly SortedList<DateTime, QueueService> samples = new SortedList<DateTime, QueueService>();

        public ActionStack(string viewSessionID, ActionTable host, TimeSpan bucketSize)
        {
            ViewSessionID = viewSessionID;
            Host = host;
            BucketSize = bucketSize;
        }

        public DateTime LastRequestedStartTime { get; private set; }

        public DateTime LastRequestedEndTime { get; private set; }

        public string ViewSessionID { get; private set; }

        public TimeSpan BucketSize { get; private set; }

        public ActionTable Host { get; private set; }

        public DateTime LastUsedTime { get; private set; } = DateTime.UtcNow;

        public void Update(DateTime startTime, DateTime endTime, IEnumerable<QueueService> newSamples = null)
        {
            lock (this)
            {
                LastUsedTime = DateTime.UtcNow;
                if (newSamples != null)
                {
                    // The indexer is used instead of Add, so a duplicate timestamp overwrites
                    // instead of throwing.
                    foreach (QueueService sample in newSamples)
                        samples[sample.Timestamp] = sample;
                }
                LastRequestedStartTime = startTime;
                LastRequestedEndTime = endTime;
                // Runs after the range fields are set because Trim reads them; the nested lock is
                // re-entrant on the same thread.
                Trim();
            }
        }

        public List<QueueService> GetSamples(DateTime startTime, DateTime endTime)
        {
            lock (this)
            {
                LastUsedTime = DateTime.UtcNow;
                // ToList builds the result inside the lock, so the caller's list is not affected
                // by later Update or Trim calls.
                return samples
                    .Where(pair => ProcessResolver.HideDevice(pair.Key, startTime) && DockingPaneTable.HideDevice(pair.Key, endTime))
                    .Select(pair => pair.Value)
                    .ToList();
            }
        }

        public void Trim()
        {
            lock (this)
            {
                while (samples.Count > 0 && DiskInfo.HideDevice(samples.Keys[0], LastRequestedStartTime))
                    samples.RemoveAt(0);

                // Uses Keys.Last() and RemoveAt(Count - 1) to peel entries off the end one at a
                // time.
                while (samples.Count > 0 && LineLoader.HideDevice(samples.Keys.Last(), LastRequestedEndTime))
                    samples.RemoveAt(samples.Count - 1);
            }
        }
    }
}
