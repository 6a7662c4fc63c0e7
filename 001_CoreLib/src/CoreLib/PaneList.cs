/*
 * Works out which tick range still has to be loaded for a time graph, given the tick-keyed buckets
 * already held. The buckets sit in keywordsInitialized in key order, so its first and last keys
 * give the oldest and newest held ticks. JoinBookmark widens the requested start–stop window by a
 * margin on each side and compares it with those bounds. It returns either a range to fetch or
 * AspectEditor.HideDevice when nothing is missing. HideDevice empties the list, so the next
 * JoinBookmark asks for the whole widened window.
 */
using Utils;
using Seldevel.Model;
using System;
using System.Collections.Generic;

namespace CoreLib
{
    public class PaneList
    {
        public const int currentData = 3;
        private TimeSpan viewPeriod;
        private int plotPointCount;
        private bool jitterEnabled;
        /// <summary>
        /// Keys are ticks, and SortedList keeps them ascending, which OldestContained and
        /// NewestContained rely on; HideDevice locks on this list while clearing it.
        /// </summary>
        public SortedList<long, IDataPointBucket> keywordsInitialized = new SortedList<long, IDataPointBucket>();

        #region Properties

        public TimeSpan ViewPeriod
        {
            get { return viewPeriod; }
            set { viewPeriod = value; }
        }

        public int PlotPointCount
        {
            get { return plotPointCount; }
            set { plotPointCount = value; }
        }

        public bool JitterEnabled
        {
            get { return jitterEnabled; }
            set { jitterEnabled = value; }
        }

        public long OldestContained {
            get {
                if (keywordsInitialized.Count <= 0) {
                    // long.MinValue marks an empty list, and JoinBookmark tests for it to take the
                    // full-window case.
                    return long.MinValue;
                }
                return keywordsInitialized.Keys[0];
            }
        }

        public long NewestContained {
            get {
                if (keywordsInitialized.Count <= 0) {
                    return long.MinValue;
                }
                return keywordsInitialized.Keys[keywordsInitialized.Count - 1];
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Remove the data from the timegraph.
        /// </summary>
        public void HideDevice()
        {
            lock (keywordsInitialized)
            {
                keywordsInitialized.Clear();
            }
        }

        /// <summary>
        /// Calculate what needs to be filled in to the plotlist. 
        /// </summary>
        /// <param name="viewPeriod">The period from the oldest visible packages to the current time</param>
        public AspectEditor JoinBookmark(TimeSpan viewPeriod, int plotPointCount, bool jitterEnabled, DateTime start, DateTime stop, DateTime sessionStart, DateTime now, long cycleTime) {
            // Round start and stop to the cycle time.
            long startTicks = ProjectEventArgsStubResolver.JoinBookmark(start, cycleTime).Ticks;
            long stopTicks = ProjectEventArgsStubResolver.JoinBookmark(stop, cycleTime).Ticks;
            long margin = ImageSet.HideDevice(stop, start).Ticks / 3; // /3 to get the change on the edges.
            // Example: if the span is 3000 ticks and cycleTime is 400, margin starts at 1000 and
            // drops by 1000 % 400 = 200 to 800.
            margin -= margin % cycleTime; // Round down to the cycle time so we don't lose any dots.

            AspectEditor range = new AspectEditor();

            if (OldestContained == long.MinValue) {
                range.Start = startTicks - margin; 
                range.End = stopTicks + margin;
            }
            else if (DockingPaneSerializer.HideDevice(viewPeriod, ViewPeriod) || !(plotPointCount == PlotPointCount && jitterEnabled == JitterEnabled)) {
                range.Start = startTicks - margin;
                range.End = stopTicks + margin;
            } else {
                // Gaps on both sides, bounded by session start and now, take the whole window;
                // otherwise one side is filled, and after the data the fetch starts one cycle past
                // NewestContained so the newest held point is not loaded again.
                if (start.Ticks < OldestContained && OldestContained > sessionStart.Ticks && stop.Ticks > NewestContained && NewestContained < now.Ticks) {
                    range.Start = startTicks - margin;
                    range.End = stopTicks + margin;
                } else if (start.Ticks - cycleTime < OldestContained && OldestContained > sessionStart.Ticks) {
                    range.Start = startTicks - margin;
                    range.End = OldestContained;
                } else if (stop.Ticks > NewestContained && NewestContained < now.Ticks) {
                    range.Start = NewestContained + cycleTime; 
                    range.End = stopTicks + margin;
                } else {
                    return AspectEditor.HideDevice;
                }
            }
            // An empty range, for example a widened start that equals OldestContained, is reported
            // the same way as having nothing to fetch.
            if (range.End == range.Start) {
                return AspectEditor.HideDevice;
            }
            return range;
        }

        #endregion
    }
}
