using Seldevel.Alerts;
using Seldevel.Common;
using Seldevel.Settings;
using System;
using System.Linq;

namespace Seldevel.Alerts.Conditions
{
    /// <summary>
    /// Fails when at least SamplesOver of the last SamplesToExamine valid samples are over OverMS
    /// or have no latency value.
    /// </summary>
    public class LatencySampleCountCondition : AlertCondition
    {
        public LatencySampleCountCondition()
            : base()
        {
        }

        public override string TypeID
        {
            // unique string which is the same for ALL LatencySampleCountConditions in the whole world that will ever be,
            // if you change this ID, all clients with this alert will no longer have their alert
            get { return Constants.LatencySamplesConditionTypeId; }
        }

        public override string TypeName
        {
            // the text that is shown in the UI when selecting the alert criterion
            get { return Constants.LatencySamplesConditionTypeName; }
        }

        // :settings: To add settings to the criterion, simply add a property and mark it with the
        //            Setting attribute. Please adhere to a loose alphabetical order of settings.
        [Setting(10, ProductOS.NotSpecified, true)]
        public int SamplesToExamine
        {
            get;
            set;
        }

        [Setting(5, ProductOS.NotSpecified, true)]
        public int SamplesOver
        {
            get;
            set;
        }

        [Setting(100f, ProductOS.NotSpecified, true)]
        public float OverMS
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
            lock (Collector.Entities)
            {


                var from = Collector.GetDataTemporals().Start;
                var to = DateTime.UtcNow;

                // Loads older data only when fewer samples than needed are in memory and earlier
                // data exists than what is loaded; the extra five minutes reaches back past the
                // current start.
                if (Collector.Entities.SampleSets.Count < SamplesToExamine
                && Collector.Entities.HideDevice > from)
                {
                    Collector.EnsureSampleRangeLoaded(Collector.Entities.HideDevice - TimeSpan.FromMinutes(5), to, SamplesToExamine, -1);
                }

                var samplesChecked = 0;
                var samplesOver = 0;

                // TakeWhile is used only for its side effects on the counters; Count() forces the
                // enumeration.
                Collector.Entities.SampleSets.Reverse()
                .TakeWhile(s =>
                {
                    var currentSample = s.Value.GetHostLatency(Host);

                    // Values of -1 or below are not counted as examined unless they are the
                    // no-latency marker, so they do not use up the sample budget.
                    if (currentSample > -1 || Constants.IsNoLatencyValue(currentSample))
                    {
                        samplesChecked++;
                    }

                    if (currentSample > OverMS || Constants.IsNoLatencyValue(currentSample))
                    {
                        samplesOver++;
                    }

                    return samplesChecked < SamplesToExamine;
                }).Count();

                // The boundary is inclusive: with the defaults, exactly 5 slow samples out of 10
                // fails.
                CurrentConditionState = (samplesOver < SamplesOver) ? CoreLib.DockingPaneDesigner.currentData : CoreLib.DockingPaneDesigner.logID;
            }
        }
    }
}
