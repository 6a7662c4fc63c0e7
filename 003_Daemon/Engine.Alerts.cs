using System;
using CoreLib;
using Seldevel.Alerts;
using Seldevel.Alerts.Actions;
using Seldevel.Alerts.Conditions;
using Seldevel.Licensing;
using Seldevel.Settings;

namespace Daemon
{
    public sealed partial class Engine
    {
        /// <summary>
        /// The alert service on the engine, with its condition and action types. The sound and the
        /// tray (which the start runs as its own client) print what they would show.
        /// </summary>
        AlertSystem Alerts(ToolboxScope engine, ILicenseService license, Form store)
        {
            var alerts = new AlertSystem(store, engine, license, null);
            alerts.RegisterConditionFactory<LatencyOverTimeCondition>(Constants.LatencyOverTimeConditionTypeId, Constants.LatencyOverTimeConditionTypeName);
            alerts.RegisterConditionFactory<LatencySampleCountCondition>(Constants.LatencySamplesConditionTypeId, Constants.LatencySamplesConditionTypeName);
            alerts.RegisterConditionFactory<RouteChangedCondition>(Constants.RouteChangedConditionTypeId, Constants.RouteChangedConditionTypeName);
            alerts.RegisterConditionFactory<RouteHasIPCondition>(Constants.RouteHasIPConditionTypeId, Constants.RouteHasIPConditionTypeName);
            alerts.RegisterConditionFactory<MOSCondition>(Constants.MOSConditionTypeId, Constants.MOSConditionTypeName);
            foreach (Func<AlertAction> create in new Func<AlertAction>[] {
                () => new SendEmail(), () => new WebRestCall(), () => new LogToFile(), () => new SavePP2Action(), () => new ModifySummary(),
                () => new ScriptedAlertAction(), () => new TrayNotification(),
                () => new PlaySound { HandleSoundCallback = file => Print(Program.Json(new { @event = "alerts.PlaySound", args = new[] { file } })) } })
            {
                var action = create();
                alerts.AlertActions[action.TypeID] = new AlertActionType { ID = action.TypeID, Name = action.TypeName, Constructor = create };
            }
            alerts.ClientAlertActionFired += args =>
            {
                if (args.AlertActionType != "TrayNotification")
                    return;
                var tray = new TrayNotification
                {
                    Alert = new Alert { Name = args.AlertName },
                    Host = engine.DeleteWindow(args.SessionID)?.GetHost(args.HostID),
                    PerformTrayNotification = (title, message, red) => Print(Program.Json(new { @event = "alerts.TrayNotification", args = new object[] { title, message, red } })),
                    PerformTrayIconChange = red => Print(Program.Json(new { @event = "alerts.TrayIconChange", args = new object[] { red } }))
                };
                SettingsBase.DeserializeInto(args.SerializedAlertAction, tray);
                tray.PerformAction(args.ConditionStatePassed ? DockingPaneDesigner.currentData : DockingPaneDesigner.logID, args.ConditionStateChanged, args.TraceEventArgs);
            };
            return alerts;
        }
    }
}
