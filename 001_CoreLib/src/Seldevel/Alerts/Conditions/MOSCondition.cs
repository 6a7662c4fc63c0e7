using Seldevel.Alerts;
using Seldevel.Common;
using Seldevel.Settings;

namespace Seldevel.Alerts.Conditions
{
    /// <summary>
    /// Holds a MOS threshold setting only; it declares no sample handling of its own.
    /// </summary>
    public class MOSCondition : AlertCondition
    {

        public MOSCondition()
            : base()
        {
        }

        public override string TypeID
        {
            // unique string which is the same for ALL MOSConditions in the whole world that will ever be,
            // if you change this ID, all clients with this alert will no longer have their alert
            get { return Constants.MOSConditionTypeId; }
        }

        public override string TypeName
        {
            // the text that is shown in the UI when selecting the alert criterion
            get { return Constants.MOSConditionTypeName; }
        }

        // :settings: To add settings to the criterion, simply add a property and mark it with the
        //            Setting attribute. Please adhere to a loose alphabetical order of settings.

        [Setting]
        public float MOS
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
    }
}
