/*
 * Alert record holding a name that defaults to empty, an ID, a condition ID and a list of action
 * IDs that starts empty.
 */
using System.Collections.Generic;

namespace Seldevel.Alerts
{
    public class AlertConfig
    {
        public string Name { get; set; } = string.Empty;

        public List<int> ActionIDs { get; set; } = new List<int>();

        public int ID { get; set; }

        public int ConditionID { get; set; }
    }
}
