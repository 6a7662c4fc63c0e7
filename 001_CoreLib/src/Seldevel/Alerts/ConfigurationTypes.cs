/*
 * Defines the stored forms of alert conditions and alert actions. Each has a name that defaults to
 * empty, an ID, a type string and free-form JObject data, and an action also has a
 * ConditionStateTrigger.
 */
using Newtonsoft.Json.Linq;

namespace Seldevel.Alerts
{
    public class AlertConditionConfig
    {
        public string Name { get; set; } = string.Empty;

        public int ID { get; set; }

        /// <summary>
        /// EmailAlertTemplateDataSource reads a "Seconds" entry from this object, so it must be set
        /// for conditions used with email templates.
        /// </summary>
        public JObject ConfigData { get; set; }

        public string ConditionType { get; set; }
    }

    public class AlertActionConfig
    {
        public string Name { get; set; } = string.Empty;

        public int ID { get; set; }

        public JObject ConfigData { get; set; }

        public string ActionType { get; set; }

        public ConditionStateTrigger StateTrigger { get; set; }
    }
}
