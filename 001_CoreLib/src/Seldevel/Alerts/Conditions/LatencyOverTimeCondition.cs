using System;
using Seldevel.Alerts;
using Seldevel.Common;
using Seldevel.Settings;

namespace Seldevel.Alerts.Conditions
{
    /// <summary>
    /// Fails when the time spent over OverMS, or with no latency value, within the last
    /// SecondsToExamine exceeds PercentOver percent of that window.
    /// </summary>
    public class LatencyOverTimeCondition : AlertCondition
    {
        public LatencyOverTimeCondition()
            : base()
        {
        }

        public override string TypeID
        {
            // unique string which is the same for ALL LatencyOverTimeConditions in the whole world that will ever be,
            // if you change this ID, all clients with this alert will no longer have their alert
            get { return Constants.LatencyOverTimeConditionTypeId; }
        }

        public override string TypeName
        {
            // the text that is shown in the UI when selecting the alert criterion
            get { return Constants.LatencyOverTimeConditionTypeName; }
        }

        // :settings: To add settings to the criterion, simply add a property and mark it with the
        //            Setting attribute. Please adhere to a loose alphabetical order of settings.
        [Setting(600, ProductOS.NotSpecified, true)]
        public double SecondsToExamine
        {
            get;
            set;
        }

        [Setting(250, ProductOS.NotSpecified, true)]
        public float OverMS
        {
            get;
            set;
        }

        [Setting(5, ProductOS.NotSpecified, true)]
        public float PercentOver
        {
            get;
            set;
        }

        protected override void PerformStart()
        {
            // any initialization required
        }

        protected override void PerformStop()
        {
            // any cleanup required
        }

        public override void NewSample(float sample, DateTime timeStamp)
        {

            // this demonstrates how the condition state can be set based on a sample's timestamp
            // i.e. based on how old a sample is

            lock (Collector.Entities)
            {
                var timeToExamine = TimeSpan.FromSeconds(SecondsToExamine);


                var date = timeStamp;

                var queryTimestamp = date - timeToExamine;
                // Makes sure the samples covering the window are in memory before the scan walks
                // them.
                Collector.EnsureSampleRangeLoaded(queryTimestamp, date, 2, -1);

                var timeOutsideOfThreshold = TimeSpan.Zero;
                var sampleCount = 0;

                // Walks from the newest sample backwards and stops at the first one older than the
                // window start.
                for (var i = Collector.Entities.SampleSets.Count - 1; i >= 0; i--)
                {
                    sampleCount++;
                    var currentSample = Collector.Entities.SampleSets.CleanMemory[i];

                    if (currentSample.TraceDatime < queryTimestamp)
                    {
                        break;
                    }

                    // negative sample means more than latency set at start
                    var duration = currentSample.GetHostLatency(Host);
                    // A sample counts against the threshold when it is over OverMS or carries the
                    // no-latency marker.
                    if (!(duration > OverMS) && !Constants.IsNoLatencyValue(duration))
                    {
                        // We're below the threshold. Skip it.
                        continue;
                    }

                    TimeSpan sampleDuration;

                    // The first sample of a trace, or the oldest one in memory, has no earlier
                    // neighbour, so its configured interval is used as its length.
                    if (currentSample.IsStartTrace || i == 0)
                    {
                        sampleDuration = currentSample.TraceInterval;
                    }
                    else
                    {
                        // Subtract from the next sample
                        sampleDuration = currentSample.TraceDatime - Collector.Entities.SampleSets.CleanMemory[i - 1].TraceDatime;
                    }


                    // don't count time before start as part of the window.
                    var endOfSampleBeforeQueryTime = currentSample.TraceDatime - queryTimestamp;
                    // Clips a sample so only the part inside the window counts, e.g. with a 10 s
                    // interval ending 4 s after the window start, only 4 s is added.
                    if (sampleDuration > endOfSampleBeforeQueryTime)
                    {
                        // for samples which end before query time, don't include those seconds
                        sampleDuration = endOfSampleBeforeQueryTime;
                    }

                    if (sampleDuration > TimeSpan.Zero)
                    {
                        // Negative TimeSpans convert incorrectly.
                        timeOutsideOfThreshold += sampleDuration;
                    }

                }

                // Defaults give 600 s × 5 % = 30 s; more than 30 s over 250 ms fails the
                // condition.
                var maxTimeInSample = TimeSpan.FromMilliseconds(timeToExamine.TotalMilliseconds * (PercentOver / 100d));
                CurrentConditionState = maxTimeInSample < timeOutsideOfThreshold ? CoreLib.DockingPaneDesigner.logID : CoreLib.DockingPaneDesigner.currentData;
            }
        }
    }
}
