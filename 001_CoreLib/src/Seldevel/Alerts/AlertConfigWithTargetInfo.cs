/*
 * Pairs an alert config with a Targets count and a list of host-mask bindings that starts empty
 * and cannot be reassigned.
 */
using System.Collections.Generic;
using Seldevel.Controller;

namespace Seldevel.Alerts
{
    public class AlertConfigWithTargetInfo
    {
        public AlertConfigWithTargetInfo() { }

        public AlertConfig Config { get; set; }

        public int Targets { get; set; }

        public IList<HostMaskAlertBinding> Masks { get; } = new List<HostMaskAlertBinding>();
    }
}
