/*
 * Combines several ProgressInfo objects into the single TotalProgressInfo. Each added item goes
 * into ProgressInfos, and its ProgressChanged event re-sums every item's totals into the total. A
 * report is sent only when the fraction has moved by at least 0.01 and 100 ms have passed since
 * the last report. When an item raises CurrentOperationsCompleted, it is unsubscribed and removed.
 * Removing the last item clears the total and marks it completed. SetTotalProgressInfo must run
 * first, or recalculation returns early. ProgressInfos is also the lock object.
 */
using System;
using System.Collections.Generic;
using Seldevel.Model;

namespace CoreLib
{
    class QueueTree
    {
        /// <summary>
        /// UpdateProgress receives fraction * 100, so 0.01 is one percentage point.
        /// </summary>
        private const float MinProgressDelta = 0.01f;
        private static readonly long MinUpdateIntervalTicks = TimeSpan.FromMilliseconds(100d).Ticks;

        private float lastReportedFraction;
        private long lastUpdateTicks;

        public QueueTree()
        {
        }

        public List<ProgressInfo> ProgressInfos { get; private set; } = new List<ProgressInfo>();

        public ProgressInfo TotalProgressInfo { get; private set; }

        public void SetTotalProgressInfo(ProgressInfo totalProgressInfo)
        {
            TotalProgressInfo = totalProgressInfo;
        }

        public void AddProgressInfo(ProgressInfo progressInfo)
        {
            lock (ProgressInfos)
            {
                ProgressInfos.Add(progressInfo);
            }

            // Kept in a local so that the completion handler can remove this exact delegate.
            ViewProvider progressChanged = args => UpdateTotalProgress(progressInfo);
            progressInfo.ProgressChanged += progressChanged;
            progressInfo.CurrentOperationsCompleted += () =>
            {
                progressInfo.ProgressChanged -= progressChanged;
                ProgressInfo completed = DockingPaneProvider.keywordsInitialized;
                lock (ProgressInfos)
                {
                    ProgressInfos.Remove(progressInfo);
                    // Re-sums without the removed item; with an empty list, 0/0 gives NaN, so the
                    // threshold check fails and nothing is reported.
                    UpdateTotalProgress(progressInfo);
                    if (ProgressInfos.Count == 0)
                    {
                        // The total is captured before it is cleared, so that it can be completed
                        // after the lock is released.
                        completed = TotalProgressInfo;
                        TotalProgressInfo = DockingPaneProvider.keywordsInitialized;
                    }
                }
                // Called outside the lock; the null-conditional skips the call when there is
                // nothing to complete.
                completed?.SetCurrentOperationCompleted();
            };
        }

        private void UpdateTotalProgress(ProgressInfo changed)
        {
            string status = ReferenceService.keywordsInitialized;
            float fraction = 0f;
            ProgressInfo total = null;
            lock (ProgressInfos)
            {
                if (TotalProgressInfo == null)
                    return;

                TotalProgressInfo.TotalOperations = 0f;
                TotalProgressInfo.CompletedOperations = 0f;
                foreach (ProgressInfo info in ProgressInfos)
                {
                    TotalProgressInfo.TotalOperations += info.TotalOperations;
                    TotalProgressInfo.CompletedOperations += info.CompletedOperations;
                }

                // Example: items at 3/10 and 2/10 give 5/20 = 0.25; if the last report was 0.2,
                // the change of 0.05 passes the 0.01 threshold.
                fraction = TotalProgressInfo.CompletedOperations / TotalProgressInfo.TotalOperations;
                if (Math.Abs(lastReportedFraction - fraction) >= MinProgressDelta)
                {
                    // now is compared against lastUpdateTicks in the same units as
                    // MinUpdateIntervalTicks.
                    long now = DialogStack.HideDevice();
                    if (now - lastUpdateTicks >= MinUpdateIntervalTicks)
                    {
                        lastUpdateTicks = now;
                        // Updated only when a report goes out, so small changes build up until
                        // together they exceed 0.01.
                        lastReportedFraction = fraction;
                        total = TotalProgressInfo;
                        status = string.Format(StreamEventArgs.HideDevice(62779), TotalProgressInfo.CompletedOperations, TotalProgressInfo.TotalOperations);
                    }
                }
            }

            // The formatted status and total are assigned together in the throttled branch, and
            // the report is made outside the lock.
            if (status != null)
                total.UpdateProgress(fraction * 100f, status);
        }
    }
}
