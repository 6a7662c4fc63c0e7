using System;
using CoreLib;
using Newtonsoft.Json.Linq;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;

namespace Seldevel.Alerts {
    /// <summary>
    /// Base for configurable alert actions. The lifecycle is Init, then Start and Stop in
    /// alternation. Settings are persisted as a JObject through GetConfig.
    /// </summary>
    public abstract class AlertAction : SettingsBase {
        public string Name { get; set; } = string.Empty; // firendly name. ToString uses this in favor of ActionType
        public ConditionStateTrigger StateTrigger { get; set; } = ConditionStateTrigger.WhenAlertConditionsStart;

        protected AlertAction() {
        }

        // If true, this action will be performed on each client host.
        public virtual bool ClientSide { get; protected set; } = false;

        // The unique ID of this AlertAction - set to 0 to assign a new, unique ID.
        public int ConfigID { get; set; }

        // A string indicating the AlertAction subclass to load.
        // This must exactly match the IAlertActionType string
        public string ActionType { get; set; }

        // The collector the alert is attached to.
        public DirectorySet Collector { get; set; }

        // The host the collector is attached to.
        public IHost Host { get; set; }

        // The alert this action is attached to.
        // set within Init/TestAlert so if an action is removed from an alert, it simply won't be run.
        [MetaUI.MetaSettingIgnore]
        public Alert Alert { get; set; }

        // The server this collector is running within.
        [MetaUI.MetaSettingIgnore]
        public IPingServer PingServer { get; set; }

        // The alert system this alert is a part of.
        [MetaUI.MetaSettingIgnore]
        public IAlertSystem AlertSystem { get; set; }

        // The license service this alert is a part of
        [MetaUI.MetaSettingIgnore]
        public ILicenseService LicenseService { get; set; }

        public abstract string TypeID { get; }

        public abstract string TypeName { get; }

        public event Action<Exception> ContextException;

        public string LastPerformResultDescription { get; protected set; }

        protected void TriggerContextException(Exception ex) {
            // The handler list is copied to a local first, so a handler removed on another thread
            // between the null check and the call cannot lead to invoking null.
            var ev = ContextException;
            if (ev != null) ev(ex);
        }

        /// <summary>
        /// The display name prefers Name. Without an alert the raw ActionType string is shown.
        /// </summary>
        public override string ToString() {
            if (Alert == null) {
                if (!string.IsNullOrEmpty(Name)) return Name;
                else return ActionType;
            } else {
                // With an alert attached and an empty Name, the name is looked up through
                // AlertSystem, so AlertSystem must be set whenever Alert is.
                if (!string.IsNullOrEmpty(Name)) return Name;
                else return AlertSystem.GetAlertActionName(ActionType);
            }
        }

        public bool Started { get; private set; } = false; // true if this action is performing its own repeated activity, e.g. WebService has an HTTP listener

        /// <summary>
        /// Identity fields and context are assigned before LoadFromConfig, so a subclass override
        /// can already read Name, Alert, Collector and Host while loading its settings.
        /// </summary>
        public void Init(IPingServer pingServer, ILicenseService licenseService, IAlertSystem alertSystem, Alert alert, AlertActionConfig config, DirectorySet collector, IHost host) {
            PingServer = pingServer;
            LicenseService = licenseService;
            AlertSystem = alertSystem;

            ConfigID = config.ID;
            Name = config.Name;
            ActionType = config.ActionType;
            StateTrigger = config.StateTrigger;

            Alert = alert;
            Collector = collector;
            Host = host;
            LoadFromConfig(config);
        }

        /// <summary>
        /// Used to attach the action to an alert without it having a configured parent collector. One use is test alerts.
        /// </summary>
        /// <param name="alert"></param>
        /// <param name="collector"></param>
        public virtual string TestAlert(Alert alert, DirectorySet collector, IHost host) {
            // Only Alert, Collector and Host are rebound here. PingServer, LicenseService and
            // AlertSystem keep whatever values they already had.
            Alert = alert; // for HistoryDatabase, etc
            Collector = collector;
            Host = host;

            return PerformTestAlert();
        }

        // remember to override this in the subclasses! if config is null it's called from within the constructor
        protected virtual void LoadFromConfig(AlertActionConfig config) {
        }

        /// <summary>
        /// Started is set before PerformStart runs. If PerformStart throws, the action still counts
        /// as started: a second Start throws and Stop is required first.
        /// </summary>
        public void Start() {
            if (Started) {
                throw new Exception("Action already started");
            }
            Started = true;

            PerformStart();
        }

        /// <summary>
        /// Started is cleared before PerformStop, so a throwing PerformStop still leaves the action
        /// stopped.
        /// </summary>
        public void Stop() {
            if (!Started) {
                throw new Exception("Action not started");
            }
            Started = false;

            PerformStop();
        }


        /// <summary>
        /// Returns a DeviceConfig represnetation of this collector for persistent storage
        /// </summary>
        /// <returns></returns>
        public virtual AlertActionConfig GetConfig() {
            // A null Name is stored as an empty string so the saved config never carries null.
            JObject config = SerializeAsJObject();
            return new AlertActionConfig() {
                ID = this.ConfigID,
                Name = this.Name ?? string.Empty,
                ActionType = this.ActionType,
                ConfigData = config,
                StateTrigger = this.StateTrigger
            };
        }

        public abstract string PerformTestAlert();
        protected abstract void PerformStart();
        protected abstract void PerformStop();
        public abstract void PerformAction(DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs);
        public virtual void StubPerformAction(DockingPaneDesigner state, bool didChange, ITraceEventArgs traceEventArgs) {
            // only implimented in certain cases.
        }

        /// <summary>
        /// The attachment type must equal a known attachment name plus its suffix (".png" or a bare
        /// "."), compared exactly and case-sensitively. Any other value yields an empty filename.
        /// Timestamps use local time.
        /// </summary>
        static protected string GetAttachmentFilename(ICollector collector, string attachmentType) {
            string filename = "";
            if (attachmentType.Equals(R.AtlasPerfService_Constants_ScreenShotAlertAction_Attachment + ".png")) {
                filename = string.Format(R.AtlasPerfService_AlertException_Image, collector.TargetHost.PreferredName, DateTime.Now.ToString(R.FileName_DateString));
            } else if (attachmentType.Equals(R.AtlasPerfService_DataSets_Song_Attachment + ".") || attachmentType.Equals(R.AtlasPerfService_DataSets_B1_Attachment + ".") || attachmentType.Equals(R.AtlasPerfService_DataSets_B2_Attachment + ".")) {
                filename = string.Format("{0}_{2:200}_Full_{1:MMddyyy_HH-mm}_.json", attachmentType, collector.TargetHost.PreferredName, DateTime.Now.ToString(R.FileName_DateString));
            }
            return filename;
        }

        /// <summary>
        /// AlertName falls back to an empty string when no alert is attached, so templates render
        /// without a null reference on Alert.
        /// </summary>
        protected AlertTemplateDataSource CreateDefaultTemplateDataSource() {
            var von = new AlertTemplateDataSource {
                AlertAction = this,
                AlertName = this.Alert?.Name ?? string.Empty,
                Collector = Collector,
                Host = Host
            };
            return von;
        }

        /// <summary>
        /// Given a rendering context (either an AlertTemplateDataSource, and it's extension classes),
        /// return the rendered string.
        /// </summary>
        /// <param name="template"></param>
        /// <param name="dataSource"></param>
        /// <param name="formatCompiler"></param>
        /// <returns></returns>
        public string RenderTemplate(string template, AlertTemplateDataSource dataSource = null, Mustache.FormatCompiler formatCompiler = null, bool RemoveNewlines = false) {
            // set up the AlertTemplateDataSource
            if (dataSource == null) {
                dataSource = CreateDefaultTemplateDataSource();
            }
            // A compiler passed in by the caller is used as is and has RemoveNewLines overwritten
            // on every call, so a shared compiler keeps the setting from the last render.
            var formatter = formatCompiler ?? new Mustache.FormatCompiler();
            formatter.RemoveNewLines = RemoveNewlines;

            var template_function = formatter.Compile(template);
            string result = template_function.Render(dataSource);
            return result;
        }

        /// <summary>
        /// Same as RenderTemplate, but every substituted value is passed through ReplaceInvalidFileNameChars
        /// before it is inserted. RemoveNewLines is left as the compiler already has it.
        /// </summary>
        public string RenderTemplateFilePath(string template, AlertTemplateDataSource dataSource = null, Mustache.FormatCompiler formatCompiler = null) {
            // set up the AlertTemplateDataSource
            if (dataSource == null) {
                dataSource = CreateDefaultTemplateDataSource();
            }
            var formatter = formatCompiler ?? new Mustache.FormatCompiler();

            var template_function = formatter.Compile(template);
            // The handler is attached after compiling and before rendering, so it sees every key
            // found during this render only. A null substitute renders as empty text, as in
            // RenderTemplate.
            template_function.KeyFound += (s, e) => {
                e.Substitute = global::Utils.FileNameExtensions.ReplaceInvalidFileNameChars(e.Substitute?.ToString() ?? string.Empty);
            };

            string result = template_function.Render(dataSource);
            return result;
        }
    }

    /// <summary>
    /// An alert condition summarizes one or more collectors' recent history and triggers an alert
    /// action when an "interesting" event happens.
    /// 
    /// Note that whenever samples is updated, the conditions are dumped for all collectors in the system,
    /// even collectors with no alert conditions. This is in efforts to preserve a consistent history session,
    /// especially when attaching or working off of the history of other collectors.
    /// </summary>
    public abstract class AlertCondition : SettingsBase {
        /// <summary>
        /// Base for alert conditions. Start requires an Alert, which Init supplies.
        /// </summary>
        public string Name { get; set; } = string.Empty; // firendly name, overrides the name of the parent alert type
        public string ConditionType { get; set; } = string.Empty; // Short name alert condition

        protected AlertCondition() {
        }

        // The unique ID of this AlertCondition - set to 0 to assign a new, unique ID.
        public int ConfigID { get; set; } = 0;

        // The alert this condition is attached to.
        [MetaUI.MetaSettingIgnore]
        public Alert Alert { get; set; } = null;

        public abstract string TypeID { get; }

        public abstract string TypeName { get; }

        // The collectors to be monitored - representing the actual collectors, can be null!
        public DirectorySet Collector { get; private set; }

        // The host to which the collectors are attached. The purpose of this is to allow
        // simple structures, wherein one interface collector monitors one computer, and one
        // host collector attachs to it. Unfortunately the constraint of the system is that only the host
        // collector attaches to other collectors, hence there is no obvious way to access the
        // interface collector from within the active LocalMonitor class.
        //
        // One idea would be to have a MockCollector, which is empty except for it's host, whereby it simply
        // takes on the descriptive properties of the true host collector and then passes through it's synthesized
        // history entities so the alert conditions all "fire" together.
        public ActionTable Host { get; private set; } = null;

        public bool Started { get; private set; } = false;

        /// <summary>
        /// A plain backing field with no change notification; reads and writes go straight through.
        /// </summary>
        CoreLib.DockingPaneDesigner _currentConditionState = CoreLib.DockingPaneDesigner.keywordsInitialized;
        [MetaUI.MetaSettingIgnore]

        public CoreLib.DockingPaneDesigner CurrentConditionState {
            get { return _currentConditionState; }
            set { _currentConditionState = value; }
        }

        /// <summary>
        /// Attached the alert condition to the given collectors and alert.
        /// </summary>
        public void Init(Alert alert, AlertConditionConfig config, DirectorySet collector, ActionTable host) {
            // Config identity is copied before Alert, Collector and Host are attached, and
            // LoadFromConfig runs last so an override sees all of them.
            ConfigID = config.ID;
            Name = config.Name;
            ConditionType = config.ConditionType;

            Alert = alert;
            Collector = collector;
            Host = host;
            LoadFromConfig(config);
        }

        protected virtual void LoadFromConfig(AlertConditionConfig config) {
        }


        /// <summary>
        /// Start the alert. This task may be long running, as often times startup is merely registering for an interface collector event like, "New Sample".
        /// </summary>
        public void Start() {
            // The order of checks matters: an already started condition is rejected before the
            // missing-alert check.
            if (Started) {
                throw new Exception(R.AlertCondition_AlreadyStarted);
            }
            if (Alert == null) {
                throw new Exception("Can not start, no alert has been set");
            }
            // Started is set before PerformStart. If PerformStart throws, the condition still
            // counts as started.
            Started = true;

            PerformStart();
        }

        /// <summary>
        /// Stops the alert. Same comments as Start apply to this method.
        /// </summary>
        public void Stop() {
            if (!Started) {
                throw new Exception(R.AlertCondition_NotStarted);
            }
            // Started is cleared before PerformStop, so a throwing PerformStop still leaves the
            // condition stopped.
            Started = false;

            PerformStop();
        }

        /// <summary>
        /// Returns a DeviceConfig represnetation of this collector for persistent storage
        /// </summary>
        /// <returns></returns>
        public virtual AlertConditionConfig GetConfig() {
            // A null Name is stored as an empty string. Unlike actions, conditions keep no state
            // trigger in their config.
            JObject config = SerializeAsJObject();
            return new AlertConditionConfig() {
                ID = this.ConfigID,
                Name = this.Name ?? string.Empty,
                ConditionType = this.ConditionType,
                ConfigData = config
            };
        }

        protected string Data; // string returned from a C-Alert Service

        protected abstract void PerformStart();
        protected abstract void PerformStop();

        /// <summary>
        /// New Sample it used when a new sample is taken from an InterfaceCollector
        /// </summary>
        /// <param name="sample"></param>
        /// <param name="timestamp"></param>
        public virtual void NewSample(float sample, DateTime timestamp) {
        }
    }

    /// <summary>
    /// Generically represents an error where a corrupted alert condition cannot
    /// be fixed without direct human intervention.
    /// </summary>
    public class AlertException : Exception {
        public AlertException() : base() {
        }

        public AlertException(string message)
            : base(message) {
        }

        public AlertException(string message, Exception inner)
            : base(message, inner) {
        }
    }
}
