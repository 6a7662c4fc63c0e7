namespace Seldevel.Alerts
{
    using CoreLib;

    public static class Constants
    {
        // Stored with every alert, so these ids must never change; a stored id is compared with
        // the condition's full type name (EmailAlertTemplateDataSource).
        public const string LatencyOverTimeConditionTypeId = "Seldevel.Alerts.Conditions.LatencyOverTimeCondition";
        public const string LatencySamplesConditionTypeId = "Seldevel.Alerts.Conditions.LatencySampleCountCondition";
        public const string MOSConditionTypeId = "Seldevel.Alerts.Conditions.MOSCondition";
        public const string RouteChangedConditionTypeId = "Seldevel.Alerts.Conditions.RouteChangedCondition";
        public const string RouteHasIPConditionTypeId = "Seldevel.Alerts.Conditions.RouteHasIPCondition";

        public const string LatencyOverTimeConditionTypeName = "Latency over time";
        public const string LatencySamplesConditionTypeName = "Latency samples";
        public const string MOSConditionTypeName = "MOS";
        public const string RouteChangedConditionTypeName = "Route changed";
        public const string RouteHasIPConditionTypeName = "Route has IP";

        /// <summary>
        /// True for the marker of a sample that got no answer (a lost packet).
        /// </summary>
        public static bool IsNoLatencyValue(float latency) => DialogHelper.JoinBookmark(latency);
    }
}
