using System;
using System.Linq;
using Seldevel.Alerts;
using Seldevel.Common;
using Seldevel.Settings;
using System.Net;

namespace Seldevel.Alerts.Conditions
{
    /// <summary>
    /// Fails when a route that FindRouteFor reports as unknown contains UserEnteredIP or a hop
    /// matching AlertIPMask.
    /// </summary>
    public class RouteHasIPCondition : AlertCondition
    {
        public RouteHasIPCondition()
            : base()
        {
        }

        public override string TypeID
        {
            // unique string which is the same for ALL RouteHasIPConditions in the whole world that will ever be,
            // if you change this ID, all clients with this alert will no longer have their alert
            get { return Constants.RouteHasIPConditionTypeId; }
        }

        public override string TypeName
        {
            // the text that is shown in the UI when selecting the alert criterion
            get { return Constants.RouteHasIPConditionTypeName; }
        }

        [Setting("203.0.113.10", ProductOS.NotSpecified, true)]
        public string UserEnteredIP
        {
            get;
            set;
        }

        [Setting]
        public string AlertIPMask
        {
            get;
            set;
        }

        // :settings: To add settings to the criterion, simply add a property and mark it with the
        //            Setting attribute. Please adhere to a loose alphabetical order of settings.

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
            // Parsed on every sample; an invalid UserEnteredIP leaves ipForAlert null, so only
            // the mask can match.
            IPAddress ipForAlert;
            IPAddress.TryParse(UserEnteredIP, out ipForAlert);

            //check to see what mask is set
            // if left empty, route will pass and cause a state change
            WildStringMatcher mask = WildStringMatcher.EverythingIsMatchingMatcher;
            // When the mask is empty it stays the match-everything matcher, so any hop on an
            // unknown route fails the condition.
            if (!string.IsNullOrEmpty(AlertIPMask))
            {
                mask = new WildStringMatcher(AlertIPMask);
            }

            lock (Collector.Entities)
            {
                CoreLib.OutlineSerializer outlineResult;
                if (!Collector.Entities.SampleSets.TryGetValue(timeStamp, out outlineResult))
                {
                    return;
                }

                bool Unknown;
                var route = Collector.Entities.Routes.FindRouteFor(outlineResult.HideDevice, out Unknown);

                // Known routes leave the state unchanged.
                if (Unknown)
                {
                    if (mask != null)
                    {
                        CurrentConditionState = outlineResult.HideDevice.Hosts.Any(s => mask.IsMatch(s.Value.IPAddress) || s.Value.IPAddress.Equals(ipForAlert))
                                            ? CoreLib.DockingPaneDesigner.logID
                                            : CoreLib.DockingPaneDesigner.currentData;
                    }
                    else
                    {
                        CurrentConditionState = outlineResult.HideDevice.Hosts.Any(s => s.Value.IPAddress.Equals(ipForAlert))
                                            ? CoreLib.DockingPaneDesigner.logID
                                            : CoreLib.DockingPaneDesigner.currentData;
                    }
                }
            }
        }
    }
}
