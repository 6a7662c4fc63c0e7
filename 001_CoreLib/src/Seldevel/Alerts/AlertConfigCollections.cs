/*
 * Keeps in-memory lists of alert configs, condition configs, action configs and two kinds of
 * bindings. The list properties cannot be reassigned from outside, but their contents can still
 * change. UpsertComponentConfigBundle merges one bundle into the lists. The alert config keeps its
 * position, while the condition and action configs are removed by ID and added again at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldevel.Alerts
{
    public class AlertConfigCollections
    {
        public List<HostMaskAlertBinding> HostMaskAlertBindings { get; private set; } = new List<HostMaskAlertBinding>();

        public List<SessionHostAlertBinding> SessionHostAlertBindings { get; private set; } = new List<SessionHostAlertBinding>();

        public List<AlertConfig> AlertConfigs { get; private set; } = new List<AlertConfig>();

        public List<AlertConditionConfig> ConditionConfigs { get; private set; } = new List<AlertConditionConfig>();

        public List<AlertActionConfig> ActionsConfigs { get; private set; } = new List<AlertActionConfig>();

        public void UpsertComponentConfigBundle(AlertComponentConfigBundle configBundle)
        {
            // Matches on AlertConfig.ID, and only the first alert config with that ID is replaced.
            var config = AlertConfigs.FirstOrDefault(a => a.ID == configBundle.AlertConfig.ID);
            if(config != null)
            {
                // The config is replaced at its old index, so the order of AlertConfigs stays the
                // same on update.
                var insertLocation = AlertConfigs.IndexOf(config);
                AlertConfigs.RemoveAt(insertLocation);
                AlertConfigs.Insert(insertLocation, configBundle.AlertConfig);
            }
            else
            {
                AlertConfigs.Add(configBundle.AlertConfig);
            }

            // Every condition with the bundle's condition ID is removed, so duplicates shrink to
            // one copy. With conditions 3 and 5 stored, upserting condition 3 leaves the order 5,
            // 3.
            ConditionConfigs.RemoveAll(a => a.ID == configBundle.ConditionConfig.ID);
            // Only actions whose ID appears in the bundle are removed. Stored actions missing from
            // the bundle stay in the list.
            ActionsConfigs.RemoveAll(a => configBundle.ActionConfigs.Any(c => c.ID == a.ID));

            ConditionConfigs.Add(configBundle.ConditionConfig);
            ActionsConfigs.AddRange(configBundle.ActionConfigs);
        }
    }
}
