/*
 * Holds the values an alert template can refer to: host, collector, alert name and the alert
 * action. DestinationHost and ConfigName are derived from Collector at each read and tolerate a
 * missing collector.
 */
using System;
using Seldevel.Model;
using Seldevel.Controller;
using CoreLib;

namespace Seldevel.Alerts
{
    public class AlertTemplateDataSource
    {
        public IHost Host { get; set; }

        [TemplateObject]
        public ICollector Collector { get; set; }

        public string AlertName { get; set; }

        // Not listed as template variables: the action leads back to its alert and its actions.
        [TemplateObject, System.ComponentModel.Browsable(false)]
        public AlertAction AlertAction { get; set; }

        public IHost DestinationHost
        {
            get
            {
                var collector = Collector;
                // Returns null when no collector is set, and otherwise returns the collector's
                // target host.
                return collector == null ? null : collector.TargetHost;
            }
        }

        public string ConfigName
        {
            get
            {
                var collector = Collector;
                // Returns an empty string both when there is no collector and when the collector
                // reports a null name, so templates never receive null here.
                return collector == null ? "" : collector.GetConfigurationName() ?? "";
            }
        }

        public DateTime Now
        {
            get
            {
                // The clock is read on every access, so two reads within one template can differ.
                return DateTime.Now;
            }
        }

        public DateTime UtcNow
        {
            get
            {
                return DateTime.UtcNow;
            }
        }
    }
}
