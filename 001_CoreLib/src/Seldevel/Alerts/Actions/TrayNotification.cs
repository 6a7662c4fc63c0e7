/*
 * Alert action that turns a tray icon red and pops a tray notification, both through delegates the
 * host assigns. On a change into state logID it turns the icon red and shows a rendered message;
 * on a change into currentData it restores the icon. PerformStop restores the icon if this action
 * left it red, and PerformTestAlert sends a preview notification whatever the state.
 */
using MetaUI;
using CoreLib;
using Seldevel.Model;
using Seldevel.Common;
using Seldevel.Settings;

namespace Seldevel.Alerts.Actions {
  public class TrayNotification : AlertAction {
    public override string TypeID { get { return "TrayNotification"; } }
    public override string TypeName { get { return TextResources.Alerts_TrayNotificationTypeName; } }
    public override bool ClientSide { get { return true; } }
    public delegate void PerformTrayNotificationDelegate(string title, string message, bool showRedIcon);
    public delegate void PerformTrayIconChangeDelegate(bool makeRed);

    /// <summary>
    /// Set when this action turns the icon red and cleared when it restores it, so PerformStop only
    /// restores an icon this action changed.
    /// </summary>
    private bool _hasRegisteredRedIcon = false;

    public TrayNotification()
      : base() {
      this.StateTrigger = ConditionStateTrigger.AlwaysNotifyAction;
    }

    [Setting("true", ProductOS.NotSpecified, isEditable: true)]
    public bool ChangeIconRed { get; set; }

    [Setting("true", ProductOS.NotSpecified, isEditable: true)]
    public bool ShouldPopupMessage { get; set; }

    [Setting("Alert on {{Host.PreferredName}}", ProductOS.NotSpecified, isEditable: true)]
    public string PopupMessageTemplate { get; set; }

    /// <summary>
    /// Both delegates are invoked without a null check, so they must be assigned before any action
    /// or test runs.
    /// </summary>
    [MetaSettingIgnore()]
    public PerformTrayNotificationDelegate PerformTrayNotification { get; set; }

    [MetaSettingIgnore()]
    public PerformTrayIconChangeDelegate PerformTrayIconChange { get; set; }

    public override void PerformAction(DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs) {
      // Only changes count: a repeated logID call with didChange false does nothing, and the
      // currentData branch also requires ChangeIconRed.
      if (state == DockingPaneDesigner.logID) {
        if (didChange) {
          if (this.ChangeIconRed) {
            this._hasRegisteredRedIcon = true;
            this.PerformTrayIconChange(true);
          }

          if (this.ShouldPopupMessage) {
            string message = this.CreateAlertMessage();
            string title = string.Format(TextResources.Alerts_TrayNotificationTriggerArriveMessage, this.Alert.Name);
            // The popup is asked to show the red icon exactly when ChangeIconRed is set.
            this.SendTrayNotification(title, message, this.ChangeIconRed);
          }
          return;
        }
      }
      else if (state == DockingPaneDesigner.currentData && didChange && this.ChangeIconRed) {
        this._hasRegisteredRedIcon = false;
        this.PerformTrayIconChange(false);
      }
    }

    private void SendTrayNotification(string title, string message, bool showRedIcon) {
      this.PerformTrayNotification(title, message, showRedIcon);
    }

    private string CreateAlertMessage() {
      return RenderTemplate(this.PopupMessageTemplate, null, null, false);
    }

    /// <summary>
    /// Picks the preview text: the rendered template when popups are on, else the red-icon preview,
    /// else the generic preview; a notification is sent in all three cases and null is returned.
    /// </summary>
    public override string PerformTestAlert() {
      string title = TextResources.TestAction_TestTrayNotificationTitle;
      string message = TextResources.TestAction_Preview;
      if (this.ShouldPopupMessage) {
        message = this.CreateAlertMessage();
      }
      else if (this.ChangeIconRed) {
        message = TextResources.TestAction_SetIconToRedPreview;
      }

      this.SendTrayNotification(title, message, this.ChangeIconRed);
      return null;
    }

    protected override void PerformStart() {
    }

    protected override void PerformStop() {
      if (this._hasRegisteredRedIcon)
        this.PerformTrayIconChange(false);
    }

    public override void StubPerformAction(DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs) {
      this.LastPerformResultDescription = TextResources.TestAction_Stubbed;
    }
  }
}
