/*
 * Holds one timestamped set of measurements for a host: jitter, average, maximum and minimum
 * latency, sent and lost counts, and two flags. The latency values start at -1 until they are set.
 */
using System;

namespace CoreLib
{
    public class QueueService : IconTree
    {
        public QueueService(DateTime timestamp)
        {
            this.Timestamp = timestamp;
        }
        public bool HasNonParticipating { get; set; }
        public bool HasStartStop { get; set; }
        public float Jitter { get; set; }
        public float LatencyAverage { get; set; } = -1f;
        public float LatencyMaximum { get; set; } = -1f;
        public float LatencyMinimum { get; set; } = -1f;
        public int LostCount { get; set; }
        public int SentCount { get; set; }
        /// <summary>
        /// Sent minus lost: for example, SentCount 10 and LostCount 3 gives 7.
        /// </summary>
        public int HideDevice => SentCount - LostCount;
        public int HostDbID { get; set; }
        public DateTime Timestamp { get; }

        public override string ToString()
        {
            return string.Format(StreamEventArgs.HideDevice(47222), StreamEventArgs.HideDevice(30213), this.Timestamp, StreamEventArgs.HideDevice(47368), HasNonParticipating, StreamEventArgs.HideDevice(47407), this.HasStartStop, StreamEventArgs.HideDevice(47432), Jitter, StreamEventArgs.HideDevice(47445), this.LatencyAverage, StreamEventArgs.HideDevice(47474), this.SentCount, StreamEventArgs.HideDevice(47493), this.LostCount);
        }
    }
}
