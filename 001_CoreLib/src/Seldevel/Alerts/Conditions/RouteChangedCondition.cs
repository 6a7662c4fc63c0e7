using System;
using System.Linq;
using Seldevel.Alerts;
using Seldevel.Common;
using Seldevel.Settings;
using MetaUI;

namespace Seldevel.Alerts.Conditions
{
    /// <summary>
    /// Compares each newly traced route with the one seen before and judges hosts that were not on
    /// the previous route against RouteMask.
    /// </summary>
    public class RouteChangedCondition : AlertCondition
    {
        public RouteChangedCondition()
            : base()
        {
        }

        public override string TypeID
        {
            // unique string which is the same for ALL RouteChangedConditions in the whole world that will ever be,
            // if you change this ID, all clients with this alert will no longer have their alert
            get { return Constants.RouteChangedConditionTypeId; }
        }

        public override string TypeName
        {
            // the text that is shown in the UI when selecting the alert criterion
            get { return Constants.RouteChangedConditionTypeName; }
        }

        [Setting]
        public string RouteMask
        {
            get;
            set;
        }

        [MetaSettingIgnore]
        public CoreLib.ImageInfo PreviousRoute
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
            //check to see what mask is set, and then whether the route passes that mask
            // if left empty, route will pass and cause a state change
            WildStringMatcher matcher = WildStringMatcher.EverythingIsMatchingMatcher;
            // An empty mask keeps the match-everything matcher, so any new hop passes the mask
            // test.
            if (!string.IsNullOrEmpty(RouteMask))
            {
                matcher = new WildStringMatcher(RouteMask);
            }

            lock (Collector.Entities)
            {
                CoreLib.OutlineSerializer outlineResult;
                // Samples without a stored trace result at this exact timestamp are ignored and
                // leave the state unchanged.
                if (!Collector.Entities.SampleSets.TryGetValue(timeStamp, out outlineResult))
                {
                    return;
                }

                bool Unknown;
                var route = Collector.Entities.Routes.FindRouteFor(outlineResult.HideDevice, out Unknown);

                // Only routes that FindRouteFor reports as unknown are examined; a known route
                // returns here and leaves PreviousRoute untouched.
                if (!Unknown)
                {
                    return;
                }

                if (PreviousRoute != null)
                {
                    if (PreviousRoute != outlineResult.HideDevice)
                    {
                        //See if new route passes matcher tests
                        foreach (var host in outlineResult.HideDevice.Hosts)
                        {
                            // Only hops new to this route are tested; the first one that fails the
                            // mask sets the failed state and records the route right away.
                            if (!PreviousRoute.Hosts.Contains(host))
                            {
                                if (matcher != null)
                                {
                                    CurrentConditionState = matcher.IsMatch(host.Value.IPAddress) ? CoreLib.DockingPaneDesigner.currentData : CoreLib.DockingPaneDesigner.logID;
                                    if (CurrentConditionState == CoreLib.DockingPaneDesigner.logID)
                                    {
                                        PreviousRoute = outlineResult.HideDevice;
                                        return;
                                    }
                                }
                                else
                                {
                                    PreviousRoute = outlineResult.HideDevice;
                                    CurrentConditionState = CoreLib.DockingPaneDesigner.logID;
                                    return;
                                }
                            }
                        }
                        // Returns here without storing the new route, so PreviousRoute keeps the
                        // older route when every new hop matched.
                        CurrentConditionState = CoreLib.DockingPaneDesigner.keywordsInitialized;
                        return;
                    }
                    else
                    {
                        CurrentConditionState = CoreLib.DockingPaneDesigner.keywordsInitialized;
                    }
                }
                else
                {
                    // The first route seen only sets the baseline and never raises the alert.
                    CurrentConditionState = CoreLib.DockingPaneDesigner.keywordsInitialized;
                }

                PreviousRoute = outlineResult.HideDevice;
            }
        }
    }
}
