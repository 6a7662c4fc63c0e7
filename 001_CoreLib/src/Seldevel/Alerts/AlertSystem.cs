/*
 * Manages alerts: stored configurations, plus the Alert objects currently running against hosts.
 * Configs and bindings are loaded from a storage Form and kept in an AlertConfigCollections. Each
 * alert has one condition config and several action configs, and is tied to hosts either by exact
 * session and host bindings or by IP-mask bindings. Conditions and actions are built from
 * string-keyed factory registries and filled from their ConfigData. One ReaderWriterLockSlim
 * guards both the collections and the running list through the ReadConfigsLocked and
 * ModifyConfigsLocked helpers. Most changes are written to storage, mirrored in memory, then the
 * affected running alerts are stopped, removed and rebuilt.
 */
using CoreLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Remoting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Settings.Server;
using Seldevel.Utility;

namespace Seldevel.Alerts
{
    /// <summary>
    /// Every read or write of the config collections or the running list goes through the locked
    /// helpers. Each helper takes the lock for a single delegate call, so a multi-step change such
    /// as stop, remove and recreate is a series of separate lock sections, not one atomic step.
    /// </summary>
    public class AlertSystem : RemotableService, IAlertSystem
    {
        /// <summary>
        /// Raised by Alert_ClientAlertActionFired when a running alert fires an action, so a client
        /// can carry out that action.
        /// </summary>
        public event MemorySettings ClientAlertActionFired;
        /// <summary>
        /// Raised by TestAlert when the action under test is client-side, in place of running it on
        /// the server.
        /// </summary>
        public event DeploymentTree ClientAlertActionTested;

        /// <summary>
        /// Loaded once in the constructor and replaced by nothing afterwards; its lists are only
        /// touched inside the lock helpers.
        /// </summary>
        private AlertConfigCollections __configCollections;
        /// <summary>
        /// Created with the default recursion policy, so a thread that already holds this lock and
        /// enters it again gets a LockRecursionException; delegates passed to the helpers must
        /// never call a helper themselves.
        /// </summary>
        private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();
        /// <summary>
        /// Alerts are added only after a successful Start in CreateAlertFromConfig, and removed by
        /// the code that stops them.
        /// </summary>
        private List<Alert> __runningAlerts = new List<Alert>();

        public int GetAlertConfigCount()
        {
            return ReadConfigsLocked(config => config.AlertConfigs.Count);
        }

        /// <summary>
        /// Runs the delegate under the write lock and always releases the lock, even when the
        /// delegate throws.
        /// </summary>
        public void ModifyConfigsLocked(Action<AlertConfigCollections> modifyFunc)
        {
            locker.EnterWriteLock();
            try
            {
                modifyFunc(__configCollections);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Same as the public overload but also hands the delegate the running-alert list, for
        /// callers that add or remove running alerts.
        /// </summary>
        private void ModifyConfigsLocked(Action<AlertConfigCollections, List<Alert>> modifyFunc)
        {
            locker.EnterWriteLock();
            try
            {
                modifyFunc(__configCollections, __runningAlerts);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns whatever the delegate computes while the read lock is held; callers return
        /// ToList copies because the lists can change once the lock is released.
        /// </summary>
        private T ReadConfigsLocked<T>(Func<AlertConfigCollections, List<Alert>, T> readFunc = null)
        {
            locker.EnterReadLock();
            try
            {
                return readFunc(__configCollections, __runningAlerts);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }
        private T ReadConfigsLocked<T>(Func<AlertConfigCollections, T> readFunc)
        {
            locker.EnterReadLock();
            try
            {
                return readFunc(__configCollections);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        /// <summary>
        /// The storage object that persists configs, bindings and log entries; the constructor also
        /// loads the initial collections from it.
        /// </summary>
        private Form _storage;
        public Form ConfigStorage
        {
            get
            {
                return _storage;
            }
        }
        /// <summary>
        /// Looked up by ActionType string in ConstructAlertAction, CreateNewAlert and
        /// GetAlertActionName.
        /// </summary>
        private Dictionary<string, AlertActionType> _alertActionFactories = new Dictionary<string, AlertActionType>();
        /// <summary>
        /// Filled by RegisterConditionFactory; looked up by ConditionType in
        /// ConstructAlertCondition and SetCondition.
        /// </summary>
        private Dictionary<string, AlertConditionType> _alertConditionFactories = new Dictionary<string, AlertConditionType>();
        public Dictionary<string, AlertActionType> AlertActions
        {
            get
            {
                return _alertActionFactories;
            }
        }
        public Dictionary<string, AlertConditionType> AlertConditions
        {
            get
            {
                return _alertConditionFactories;
            }
        }

        /// <summary>
        /// First throws InvalidOperationException when no condition type is registered; otherwise
        /// it gives whichever key the dictionary enumerates first.
        /// </summary>
        public string DefaultAlertConditionType
        {
            get
            {
                return AlertConditions.First().Key;
            }
        }

        /// <summary>
        /// Read from the server settings on every access rather than cached.
        /// </summary>
        public EmailSettings EmailSettings
        {
            get
            {
                return _pingServer.SettingStorage.GetServerSettings().EmailSettings;
            }
        }

        public ConditionStateTrigger[] ConditionStateTriggers
        {
            get
            {
                return ConditionStateTrigger.Triggers();
            }
        }

        ToolboxScope _pingServer;
        public ToolboxScope PingServer
        {
            get
            {
                return _pingServer;
            }
        }

        /// <summary>
        /// Assigned only in the constructor; Collector_HostCreated asks it whether the current
        /// license is in free mode.
        /// </summary>
        public ILicenseService LicenseService
        {
            get;
            private set;
        }

        /// <summary>
        /// Loads the collections from storage, or starts with empty collections when storage is
        /// null or its search yields null. It then subscribes to pingServer's collector event so
        /// that every collector's hosts can start alerts. pingServer is dereferenced here and must
        /// not be null.
        /// </summary>
        public AlertSystem(Form storage, ToolboxScope pingServer, ILicenseService licenseService, IServerTransport transport)
            : base(transport, StreamEventArgs.HideDevice(71157), true)
        {
            LicenseService = licenseService;
            _storage = storage;
            __configCollections = _storage?.SearchStore() ?? new AlertConfigCollections();
            _pingServer = pingServer;
            // This subscription is how hosts that appear at run time reach
            // EnsureRunningAlertsForHost.
            pingServer.NavigateTreeNode += PingServer_CollectorCreated;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if typeID is already registered; the stored
        /// lambda returns a new T on each call.
        /// </summary>
        public void RegisterConditionFactory<T>(string typeID, string Name) where T : AlertCondition, new()
        {
            AlertConditionType alertActionType = new AlertConditionType();
            alertActionType.ID = typeID;
            alertActionType.Name = Name;
            alertActionType.Constructor = () => new T();

            _alertConditionFactories.Add(typeID, alertActionType);
        }

        /// <summary>
        /// Copies the UI values into the EmailSettings object taken from server settings, then
        /// passes the server settings to SaveServerSettings.
        /// </summary>
        public void SaveEmailSettings(MetaUI.MetaSettings emailMetaSettings)
        {
            emailMetaSettings.Save(EmailSettings);
            _pingServer.SettingStorage.SaveServerSettings(_pingServer.SettingStorage.GetServerSettings());
        }

        /// <summary>
        /// Returns null on success, else error message string detailing problem
        /// with email settings.
        /// </summary>
        public string TestEmailSettings(MetaUI.MetaSettings emailMetaSettings, string testRecipient)
        {
            // The test writes into a fresh EmailSettings, so a failed or successful test leaves
            // the stored settings unchanged.
            EmailSettings tempEmailSettings = new EmailSettings();
            emailMetaSettings.Save(tempEmailSettings);

            try
            {
                // Blocks the caller until the send finishes. Wait rethrows a failure wrapped in an
                // AggregateException, which is why the catch digs for the innermost cause.
                Task.Run(async () =>
                {
                    await SmtpUtil.SendEmail(
                        tempEmailSettings,
                        testRecipient,
                        StreamEventArgs.HideDevice(114643),
                        StreamEventArgs.HideDevice(114710),
                        null
                    );
                }).Wait();
            }
            catch (Exception e)
            {
                // Walks InnerException down to the last link. For example, an AggregateException
                // wrapping an SMTP exception wrapping a socket exception returns the socket
                // exception's message.
                Exception potentialOuterException = e;
                Exception innerMostException = null;
                while (potentialOuterException != null)
                {
                    innerMostException = potentialOuterException;
                    potentialOuterException = potentialOuterException.InnerException;
                }
                return innerMostException.Message;
            }

            return null;
        }

        /// <summary>
        /// Hooked to each new collector; the two handlers are removed again in
        /// Collector_StatusChanged when the collector closes.
        /// </summary>
        private void PingServer_CollectorCreated(DirectorySet collector)
        {
            collector.StatusChanged += Collector_StatusChanged;
            collector.ExtractMethod += Collector_HostCreated;
        }
        /// <summary>
        /// Only a host with a non-null IP address, under a license not in free mode, gets its
        /// alerts started here.
        /// </summary>
        private void Collector_HostCreated(DirectorySet collector, ActionTable host)
        {
            if (IpAddressExtension.IsNotNull(host.IPAddress))
            {
                if (!LicenseService.GetCurrent().IsFreeMode())
                {
                    EnsureRunningAlertsForHost(collector, host);
                }
            }
        }
        /// <summary>
        /// Starts every bound alert that is not yet running for this collector's session and this
        /// host. The alert IDs are gathered in one read-lock section, then each alert is created
        /// outside the lock, since CreateAlertFromConfig takes the write lock.
        /// </summary>
        private void EnsureRunningAlertsForHost(DirectorySet collector, ActionTable host)
        {
            List<int> alertsToStart = ReadConfigsLocked((c, runningAlerts) =>
            {
                // Skips bindings whose alert is already running for the same alert ID, session and
                // host, so a repeat call does not start a second instance.
                IEnumerable<SessionHostAlertBinding> newHostBindings = c.SessionHostAlertBindings
                    .Where(binding => !runningAlerts.Any(alert => alert.AlertID == binding.AlertID && alert.Collector.SessionID == collector.SessionID && alert.Host.HostID == host.HostID));
                IEnumerable<int> alertIDs = newHostBindings
                    .Where(binding => binding.SessionID == collector.SessionID && binding.HostID == host.HostID)
                    .Select(binding => binding.AlertID);

                // Mask bindings count only when the collector has no OrderStub host or this host
                // is that host. For example, with OrderStub HostID 5, host 7 gets only its exact
                // bindings.
                if (collector.OrderStub == null || host.HostID == collector.OrderStub.HostID)
                {
                    IEnumerable<HostMaskAlertBinding> newHostMaskBindings = c.HostMaskAlertBindings
                        .Where(binding => !runningAlerts.Any(alert => alert.AlertID == binding.AlertID && alert.Collector.SessionID == collector.SessionID && alert.Host.HostID == host.HostID))
                        .Where(binding => binding.IPMask.Compare(host.IPAddress));
                    alertIDs = alertIDs.Concat(newHostMaskBindings.Select(binding => binding.AlertID));
                }
                // Materialised inside the lock; the Where queries are lazy and would otherwise run
                // after the lock is released.
                return alertIDs.ToList();
            });

            // A failure for one alert ID is reported through ContextException, and the loop goes
            // on with the remaining IDs.
            foreach (int alertID in alertsToStart)
            {
                try
                {
                    Alert startedAlert = CreateAlertFromConfig(alertID, collector, host, true);

                }
                catch (Exception ex)
                {
                    AlertException metaEx = new AlertException(
                    StreamEventArgs.HideDevice(70410) + alertID + StreamEventArgs.HideDevice(70453) + ex.Message,
                    ex);
                    ContextException?.Invoke(metaEx);
                }
            }
        }

        /// <summary>
        /// Turns a loosely typed object into T by a JSON round trip, or returns it unchanged when
        /// it already is a T. For example, a dynamic object with SessionID and HostID properties
        /// becomes an AlertTarget. A null input throws at GetType.
        /// </summary>
        private T ConvertExpando<T>(object expando)
        {
            Type type = expando.GetType();

            if (type == typeof(T))
            {
                return (T)expando;
            }

            ExpandoObjectConverter converter = new ExpandoObjectConverter();
            string serializedObject = JsonConvert.SerializeObject(expando, converter);
            return JsonConvert.DeserializeObject<T>(serializedObject, new ExpandoObjectConverter());
        }

        /// <summary>
        /// Client-side actions are raised through ClientAlertActionTested and return an empty
        /// string. Server-side actions run at once against the host from the target's collector,
        /// and their result text is returned. Any exception is routed to ContextException and also
        /// yields an empty string, so an empty result alone does not tell success from failure.
        /// </summary>
        public string TestAlert(AlertAction alertAction, Alert alert, object testTargetRaw)
        {
            try
            {
                AlertTarget testTarget = ConvertExpando<AlertTarget>(testTargetRaw);
                int hostID = testTarget.HostID;
                string testResult;
                if (alertAction.ClientSide)
                {
                    ClientAlertActionFiredArgs args = new ClientAlertActionFiredArgs
                    {
                        AlertID = alert.AlertID,
                        AlertName = alert.Name,
                        HostID = hostID,
                        SessionID = testTarget.SessionID,
                        AlertActionID = alertAction.ConfigID,
                        AlertActionType = alertAction.ActionType,
                        SerializedAlertAction = alertAction.Serialize()
                    };
                    ClientAlertActionTested?.Invoke(args);

                    // Return action result as empty string since
                    // the test is queued to the client.
                    testResult = string.Empty;
                }
                else
                {
                    DirectorySet collector = PingServer.ReplaceDockingPane(testTarget.SessionID);
                    IHost host = collector.GetHost(hostID);
                    testResult = alertAction.TestAlert(alert, collector, host);
                }
                return testResult;
            }
            catch (Exception alertException)
            {
                ContextException(alertException);
                return string.Empty;
            }
        }
        /// <summary>
        /// Lets other components report errors through the same ContextException event this class
        /// raises.
        /// </summary>
        public void TriggerContextException(Exception ex)
        {
            ContextException(ex);
        }
        public event Action<Exception> ContextException;

        #region Create alert objects.
        /// <summary>
        /// Builds an action from its factory, deserializes the stored ConfigData text into it, and
        /// hands it the services, alert, config, collector and host. Its own exception event is
        /// forwarded to ContextException. An unregistered ActionType throws AlertException.
        /// </summary>
        public AlertAction ConstructAlertAction(Alert alert, AlertActionConfig config, DirectorySet collector, ActionTable host)
        {
            if (_alertActionFactories.TryGetValue(config.ActionType, out AlertActionType alertActionType))
            {
                AlertAction action = alertActionType.Constructor();
                SettingsBase.DeserializeInto(config.ConfigData.ToString(), action);
                action.Init(PingServer, LicenseService, this, alert, config, collector, host);
                action.ContextException += (ex) => { ContextException(ex); };
                return action;
            }
            else
            {
                throw new AlertException(StreamEventArgs.HideDevice(70494) + config.ActionType + StreamEventArgs.HideDevice(70537));
            }
        }

        /// <summary>
        /// Same pattern as ConstructAlertAction for conditions, but Init receives no services and
        /// no exception forwarding is set up.
        /// </summary>
        public AlertCondition ConstructAlertCondition(Alert alert, AlertConditionConfig config, DirectorySet collector, ActionTable host)
        {
            if (_alertConditionFactories.TryGetValue(config.ConditionType, out AlertConditionType alertConditionType))
            {
                AlertCondition condition = alertConditionType.Constructor();
                SettingsBase.DeserializeInto(config.ConfigData.ToString(), condition);
                condition.Init(alert, config, collector, host);
                return condition;
            }
            else
            {
                throw new AlertException(StreamEventArgs.HideDevice(70560) + config.ConditionType + StreamEventArgs.HideDevice(70537));
            }
        }

        /// <summary>
        /// Builds an Alert from the stored config with its condition and actions. When start is
        /// true, it wires the log and fire handlers, starts the alert and records it as running.
        /// With start false the alert is returned unstarted and unregistered.
        /// </summary>
        private Alert CreateAlertFromConfig(int alertID, DirectorySet collector, ActionTable host, bool start)
        {
            AlertConfig alertConfig = ReadConfigsLocked(config => config.AlertConfigs.SingleOrDefault(c => c.ID == alertID));

            if (alertConfig == null)
            {
                // Runs on another thread without being awaited, so the AlertException below is
                // thrown at once. The task removes the binding for this alert, session and host,
                // and the first mask binding for the alert, from storage and then from memory.
                Task.Run(() =>
                {
                    SessionHostAlertBinding binding = ReadConfigsLocked(c => c.SessionHostAlertBindings.FirstOrDefault(b =>
                        b.AlertID == alertID &&
                        b.SessionID == collector.SessionID &&
                        b.HostID == host.HostID
                        ));

                    if (binding != null)
                    {
                        _storage.HideProcess(binding.ID.ToString());
                        ModifyConfigsLocked(c => { c.SessionHostAlertBindings.Remove(binding); });
                    }

                    HostMaskAlertBinding mask = ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => x.AlertID == alertID));
                    if (mask != null)
                    {
                        _storage.OrderXmlFile(mask.ID.ToString());
                        ModifyConfigsLocked(c => { c.HostMaskAlertBindings.Remove(mask); });
                    }

                });

                // host may be null here, as GetAlertByID passes null, hence the null-conditional.
                throw new AlertException(StreamEventArgs.HideDevice(70609) + alertID + StreamEventArgs.HideDevice(70622) + host?.FullDisplayName);
            }
            // Take(1) followed by Single means exactly one condition is built; if no condition
            // config matches ConditionID, Single throws InvalidOperationException.
            AlertCondition condition = ReadConfigsLocked(config => config.ConditionConfigs.Where(c => c.ID == alertConfig.ConditionID).Take(1).ToList()).Select(c => ConstructAlertCondition(null, c, collector, host)).Single();
            // True only while FinishAlert runs, so alerts created for a newly finished alert begin
            // in the currentData state.
            if (_addingNewAlertFlag)
            {
                condition.CurrentConditionState = DockingPaneDesigner.currentData;
            }
            // Actions come out in ActionsConfigs order, not ActionIDs order. IDs with no matching
            // action config are skipped without error.
            List<AlertAction> actions = ReadConfigsLocked(config => config.ActionsConfigs.Where(c => alertConfig.ActionIDs.Contains(c.ID)).ToList()).Select(a => ConstructAlertAction(null, a, collector, host)).ToList();

            Alert alert = new Alert(this, alertConfig, collector, host, condition, actions);
            try
            {
                // Handlers are attached before Start, so events raised during Start already reach
                // this class.
                if (start)
                {
                    alert.ClientAlertActionFired += Alert_ClientAlertActionFired;
                    alert.AlertActionFired += Alert_AlertActionFired;
                    alert.AlertLogEventAction += Alert_LogEventAction;
                    alert.Start();

                    // Added only after Start returns; if Start throws, the alert never enters the
                    // running list.
                    ModifyConfigsLocked((c, runningAlerts) => { runningAlerts.Add(alert); });
                }
                return alert;
            }
            catch (Exception e)
            {
                // If Start fails and a collector and host exist, the message goes to
                // collector.CheckDirectory. A true result returns the alert anyway, though it is
                // not in the running list; otherwise the exception is rethrown.
                if (host != null && collector != null)
                {
                    if (
                        collector.CheckDirectory(
                            StreamEventArgs.HideDevice(69225) + alert.Name + StreamEventArgs.HideDevice(69266) +
                            host.FullDisplayName + StreamEventArgs.HideDevice(182) + e.Message))
                    {
                        return alert;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Set and cleared only by FinishAlert; read by CreateAlertFromConfig.
        /// </summary>
        bool _addingNewAlertFlag = false;

        /// <summary>
        /// Logs a message from a running action. The condition's current state picks the entry
        /// kind: logID gives FailChanged, any other state gives PassChanged. QuoteNode receives the
        /// entry together with the number 1000.
        /// </summary>
        private void Alert_LogEventAction(Alert alert, AlertAction action, string message)
        {
            ConditionTriggeredState state;
            state = alert.Condition.CurrentConditionState == DockingPaneDesigner.logID ? ConditionTriggeredState.FailChanged : ConditionTriggeredState.PassChanged;

            AlertLogEntry entry = new AlertLogEntry
            {
                AlertID = alert.AlertID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                AlertConditionID = alert.Condition.ConfigID,
                SessionID = alert.Collector.SessionID,
                HostID = alert.Host.HostID,
                Timestamp = DateTime.UtcNow,
                ConditionState = state,
                ActionDesc = message
            };

            _storage.QuoteNode(entry, 1000);
        }

        /// <summary>
        /// Maps the state and change flag to one of four log states. For example, a state other
        /// than logID with conditionDidChange false gives PassUnchanged. The entry's description is
        /// the action's last perform result.
        /// </summary>
        private void Alert_AlertActionFired(Alert alert, AlertAction action, AlertCondition condition, DockingPaneDesigner state, bool conditionDidChange, ITraceEventArgs traceEventArgs)
        {
            ConditionTriggeredState conditionTriggeredState;

            if (state == DockingPaneDesigner.logID)
            {
                conditionTriggeredState = conditionDidChange ? ConditionTriggeredState.FailChanged : ConditionTriggeredState.FailUnchanged;
            }
            else
            {
                conditionTriggeredState = conditionDidChange ? ConditionTriggeredState.PassChanged : ConditionTriggeredState.PassUnchanged;
            }

            AlertLogEntry entry = new AlertLogEntry
            {
                AlertID = alert.AlertID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                AlertConditionID = condition.ConfigID,
                SessionID = alert.Collector.SessionID,
                HostID = alert.Host.HostID,
                Timestamp = DateTime.UtcNow,
                ConditionState = conditionTriggeredState,
                ActionDesc = action.LastPerformResultDescription
            };

            _storage.QuoteNode(entry, 1000);
        }

        /// <summary>
        /// ConditionStatePassed is true only when the state equals currentData, whereas the log
        /// handlers treat every state other than logID as a pass.
        /// </summary>
        private void Alert_ClientAlertActionFired(Alert alert, AlertAction action, AlertCondition condition, DockingPaneDesigner state, bool conditionChanged, ITraceEventArgs traceEventArgs)
        {
            ClientAlertActionFiredArgs args = new ClientAlertActionFiredArgs
            {
                AlertID = alert.AlertID,
                AlertName = alert.Name,
                HostID = alert.Host.HostID,
                SessionID = alert.Collector.SessionID,
                AlertActionID = action.ConfigID,
                AlertActionType = action.ActionType,
                SerializedAlertAction = action.Serialize(),
                ConditionStatePassed = state == DockingPaneDesigner.currentData,
                ConditionStateChanged = conditionChanged,
                TraceEventArgs = traceEventArgs,
            };
            ClientAlertActionFired?.Invoke(args);
        }

        /// <summary>
        /// On Closed, the handlers are detached from the collector found by its ID; if the lookup
        /// returns null, nothing is detached.
        /// </summary>
        private void Collector_StatusChanged(ICollectorStatusEventArgs status)
        {
            if (status.NewStatus == CollectorStatus.Closed)
            {
                var collector = _pingServer.PrintPartition(status.CollectorID);
                if (collector != null)
                {
                    collector.StatusChanged -= Collector_StatusChanged;
                    collector.ExtractMethod -= Collector_HostCreated;
                }
            }
        }
        #endregion



        /// <summary>
        /// Saves the bundle to storage, merges it into memory, then restarts each running alert
        /// with that alert ID so it uses the new config. The running alerts are snapshotted with
        /// ToList, so removing them inside ForEach does not disturb the loop. An exception from one
        /// restart leaves the ForEach and skips the rest of the snapshot.
        /// </summary>
        private void UpsertAlertComponentConfigBundle(AlertComponentConfigBundle configBundle)
        {
            _storage.HideDevice(configBundle);
            ModifyConfigsLocked((c) => { c.UpsertComponentConfigBundle(configBundle); });
            ReadConfigsLocked((c, runningAlerts) => runningAlerts.Where(a => a.AlertID == configBundle.AlertConfig.ID).ToList()).ForEach(a =>
           {
               a.Stop();
               ModifyConfigsLocked((c, runningAlerts) => { runningAlerts.Remove(a); });
               Alert reconstructedOriginalAlert = CreateAlertFromConfig(a.AlertID, a.Collector, a.Host, true);
           });
        }

        /// <summary>
        /// Rejects a null or empty type and any unregistered type with ArgumentException. Otherwise
        /// it replaces the alert's condition with a fresh instance and records the type on it.
        /// </summary>
        public void SetCondition(Alert alert, string conditionType)
        {
            if (string.IsNullOrEmpty(conditionType))
            {
                throw new ArgumentException(StreamEventArgs.HideDevice(70776));
            }

            if (_alertConditionFactories.TryGetValue(conditionType, out AlertConditionType alertConditionType))
            {
                alert.Condition = alertConditionType.Constructor();
                alert.Condition.ConditionType = conditionType;
            }
            else
            {
                throw new ArgumentException(string.Format(StreamEventArgs.HideDevice(70865), conditionType));
            }
        }

        /// <summary>
        /// Builds an unsaved alert with one new condition and one new action. The action is wired
        /// through property setters instead of Init because there is no stored config, collector or
        /// host yet. An unknown action type throws ArgumentException, with the registered keys
        /// joined into the message.
        /// </summary>
        public Alert CreateNewAlert(string actionType, string conditionType)
        {
            Alert alert = new Alert(this);
            SetCondition(alert, conditionType);

            AlertActionType alertActionType;
            if (_alertActionFactories.TryGetValue(actionType, out alertActionType) == false)
            {
                string actionKeys = string.Join(StreamEventArgs.HideDevice(269), _alertActionFactories.Keys);
                throw new ArgumentException(
                    string.Format(StreamEventArgs.HideDevice(70970), actionType, actionKeys));
            }
            AlertAction action = alertActionType.Constructor();
            action.ActionType = actionType;
            action.Alert = alert;
            action.AlertSystem = this;
            action.PingServer = PingServer;
            action.LicenseService = LicenseService;
            action.ContextException += (ex) => { ContextException(ex); };
            alert.Actions.Add(action);

            alert.alertSystem = this;
            return alert;
        }

        /// <summary>
        /// Looks up the collector through PingServer.DeleteWindow, the same lookup used by
        /// GetHostByID and the host-binding methods.
        /// </summary>
        public DirectorySet GetCollectorBySessionID(string sessionID)
        {
            return PingServer.DeleteWindow(sessionID);
        }

        /// <summary>
        /// rawTargets must be an IEnumerable of objects, or the cast throws. Targets already bound
        /// to this alert, checked against a snapshot of the bindings, are skipped. Each new binding
        /// is persisted, then added in memory, then started if its collector and host can be found.
        /// Unlike Collector_HostCreated, this path makes no IP or license check.
        /// </summary>
        public void AddHostsToAlert(int alertID, object rawTargets)
        {
            var targets =
                ((IEnumerable<object>)rawTargets)
                    .Cast<object>()
                    .Select(x => ConvertExpando<AlertTarget>(x));

            List<SessionHostAlertBinding> hostBindingsCopy = ReadConfigsLocked(
                c => c.SessionHostAlertBindings.ToList()
            );
            var newAlerts = targets
                .Where(x => !hostBindingsCopy.Any(y =>
                    y.SessionID == x.SessionID && y.HostID == x.HostID && y.AlertID == alertID));

            foreach (var target in newAlerts)
            {
                SessionHostAlertBinding binding = new SessionHostAlertBinding()
                {
                    AlertID = alertID,
                    SessionID = target.SessionID,
                    HostID = target.HostID
                };

                // Written to storage before the in-memory add.
                _storage.EnableEditor(binding);
                ModifyConfigsLocked(c => { c.SessionHostAlertBindings.Add(binding); });
                DirectorySet collector = _pingServer.DeleteWindow(target.SessionID);
                IHost host = collector?.GetHost(target.HostID);
                if (host != null)
                {
                    EnsureRunningAlertsForHost(collector, host as ActionTable);
                }
            }
        }

        /// <summary>
        /// Does nothing when the exact binding already exists; otherwise it adds, persists and
        /// starts it like AddHostsToAlert does for one target.
        /// </summary>
        public void AddHostToAlert(int alertID, string sessionID, int hostID)
        {
            SessionHostAlertBinding binding = ReadConfigsLocked(c => c.SessionHostAlertBindings.FirstOrDefault(b =>
                b.AlertID == alertID &&
                b.SessionID == sessionID &&
                b.HostID == hostID
                ));
            if (binding == null)
            {
                binding = new SessionHostAlertBinding()
                {
                    AlertID = alertID,
                    SessionID = sessionID,
                    HostID = hostID
                };
                _storage.EnableEditor(binding);
                ModifyConfigsLocked(c => { c.SessionHostAlertBindings.Add(binding); });
                DirectorySet collector = _pingServer.DeleteWindow(sessionID);
                IHost host = collector?.GetHost(hostID);
                if (host != null)
                {
                    EnsureRunningAlertsForHost(collector, host as ActionTable);
                }
            }
        }

        /// <summary>
        /// targets is a lazy query, so each Any inside the read lock runs the JSON conversion
        /// again. Each matching binding is deleted from storage and memory. Running instances of
        /// the alert on the host are then stopped and removed. When the host cannot be resolved,
        /// the binding is still removed but nothing is stopped.
        /// </summary>
        public void RemoveHostsFromAlert(int alertID, object rawTargets)
        {
            IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets)
                    .Cast<object>()
                    .Select(x => ConvertExpando<AlertTarget>(x));

            List<SessionHostAlertBinding> bindings = ReadConfigsLocked(c =>
                c.SessionHostAlertBindings.Where(x => alertID == x.AlertID && targets.Any(y => y.SessionID == x.SessionID && y.HostID == x.HostID)).ToList());

            foreach (var binding in bindings)
            {
                _storage.HideProcess(binding.ID.ToString());
                ModifyConfigsLocked(c => { bool r = c.SessionHostAlertBindings.Remove(binding); });
                var host = GetHostByID(binding.SessionID, binding.HostID);
                if (host != null)
                {
                    // Running alerts are matched by comparing their Host with the host GetHostByID
                    // resolves now.
                    List<Alert> managedAlerts = ReadConfigsLocked((config, runningAlerts) => runningAlerts.Where(a => a.Host == host && a.AlertID == alertID).ToList());
                    foreach (var alert in managedAlerts)
                    {
                        alert.Stop();
                        ModifyConfigsLocked((a, runningAlerts) => { runningAlerts.Remove(alert); });
                    }
                }
            }
        }

        /// <summary>
        /// Single-target form of RemoveHostsFromAlert; it has no effect when no exact binding
        /// exists.
        /// </summary>
        public void RemoveHostFromAlert(int alertID, string sessionID, int hostID)
        {
            SessionHostAlertBinding binding = ReadConfigsLocked(c => c.SessionHostAlertBindings.FirstOrDefault(b =>
                b.AlertID == alertID &&
                b.SessionID == sessionID &&
                b.HostID == hostID
                ));

            if (binding != null)
            {
                _storage.HideProcess(binding.ID.ToString());
                ModifyConfigsLocked(c => { c.SessionHostAlertBindings.Remove(binding); });
                IHost host = GetHostByID(binding.SessionID, binding.HostID);
                if (host != null)
                {
                    List<Alert> managedAlerts = ReadConfigsLocked((config, runningAlerts) => runningAlerts.Where(a => a.Host == host && a.AlertID == alertID).ToList());
                    foreach (var alert in managedAlerts)
                    {
                        alert.Stop();
                        ModifyConfigsLocked((a, runningAlerts) => { runningAlerts.Remove(alert); });
                    }
                }
            }
        }

        public void FinishAlert(Alert alert, object rawTargets)
        {
            // Makes alerts created during this call start in the currentData state. See
            // CreateAlertFromConfig.
            // The flag is cleared in finally, so a failed upsert or host add does not leave it set
            // for later alerts.
            _addingNewAlertFlag = true;
            try
            {
                // The bundle is saved first so that the alert gets its stored ID before any host
                // is bound to it.
                AlertComponentConfigBundle configBundle = alert.GetComponentConfigBundle();

                UpsertAlertComponentConfigBundle(configBundle);

                // The ID is read back from the bundle after the upsert, so a new alert picks up
                // the ID assigned while saving.
                alert.AlertID = configBundle.AlertConfig.ID;

                if (rawTargets != null)
                {
                    IEnumerable<AlertTarget> targets = ((IEnumerable<object>)rawTargets)
                    .Cast<object>()
                    .Select(o => ConvertExpando<AlertTarget>(o));

                    // Any converts only the first element; AddHostsToAlert converts the whole list
                    // again.
                    if (targets.Any())
                    {
                        AddHostsToAlert(configBundle.AlertConfig.ID, rawTargets);
                    }
                }
            }
            finally
            {
                _addingNewAlertFlag = false;
            }
        }

        /// <summary>
        /// Saved one bundle at a time in the given order; each save restarts that alert's running
        /// instances.
        /// </summary>
        public void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles)
        {
            foreach (AlertComponentConfigBundle configBundle in configBundles)
            {
                UpsertAlertComponentConfigBundle(configBundle);
            }
        }

        /// <summary>
        /// Returns null when no collector matches the session ID.
        /// </summary>
        public IHost GetHostByID(string sessionID, int hostID)
        {
            var collector = _pingServer.DeleteWindow(sessionID);
            return collector?.GetHost(hostID);
        }

        public AlertActionConfig GetActionConfigByID(int configID)
        {
            return ReadConfigsLocked(config => config.ActionsConfigs.FirstOrDefault(c => c.ID == configID));
        }

        /// <summary>
        /// Builds a fresh unstarted alert with no collector or host, rather than returning a
        /// running instance. A missing config throws AlertException, as in CreateAlertFromConfig.
        /// </summary>
        public Alert GetAlertByID(int id)
        {
            return CreateAlertFromConfig(id, null, null, false);
        }

        /// <summary>
        /// Detaches the action from every alert config that lists it and from those alerts' running
        /// instances, and persists each changed config. The action config is then removed from
        /// memory and its storage entry deleted.
        /// </summary>
        public void DeleteAction(int actionID)
        {
            List<AlertConfig> configs = ReadConfigsLocked((config) => config.AlertConfigs.Where(a => a.ActionIDs.Contains(actionID)).ToList());
            foreach (var config in configs)
            {
                List<Alert> runningAlerts = ReadConfigsLocked((a, runningAlertsList) => runningAlertsList.Where(ra => ra.AlertID == config.ID).ToList());
                foreach (Alert runningAlert in runningAlerts)
                {
                    // Removes by ConfigID, so every instance of that action on the running alert
                    // goes.
                    int countRemoved = runningAlert.Actions.RemoveAll(a => a.ConfigID == actionID);
                }
                bool didRemove = config.ActionIDs.Remove(actionID);
                _storage.UnregisterServer(config);
            }

            ModifyConfigsLocked((c) => { c.ActionsConfigs.RemoveAll(a => a.ID == actionID); });
            _storage.OrderStub(actionID.ToString());
        }

        /// <summary>
        /// Stops and removes the running instances, then deletes the config from memory and
        /// storage. Separately, the first mask binding found for the ID is removed even when no
        /// config exists.
        /// </summary>
        public void DeleteAlertByID(int id)
        {
            AlertConfig config = ReadConfigsLocked(c => c.AlertConfigs.FirstOrDefault(a => a.ID == id));
            if (config != null)
            {
                List<Alert> runningAlerts = ReadConfigsLocked((a, alerts) => alerts.Where(ra => ra.AlertID == id).ToList());
                foreach (Alert runningAlert in runningAlerts)
                {
                    runningAlert.Stop();
                    ModifyConfigsLocked((a, alerts) => { alerts.Remove(runningAlert); });
                }

                ModifyConfigsLocked(c => { c.AlertConfigs.Remove(config); });
                _storage.CopyPage(id.ToString());
            }

            HostMaskAlertBinding maskConfig = ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => x.AlertID == id));
            if (maskConfig != null)
            {
                ModifyConfigsLocked(c => { c.HostMaskAlertBindings.Remove(maskConfig); });
                _storage.OrderXmlFile(maskConfig.ID.ToString());
            }

        }

        /// <summary>
        /// True only when the collector exists, has an OrderStub host, and that host's HostID
        /// equals hostID.
        /// </summary>
        public bool IsTargetHost(string sessionID, int hostID)
        {
            DirectorySet collector = GetCollectorBySessionID(sessionID);
            ActionTable host = collector?.OrderStub;

            if (host == null)
            {
                return false;
            }
            return host.HostID == hostID;
        }

        /// <summary>
        /// Counts running alerts per config across all targets. For example, two targets each
        /// running alert 3 give one entry with Targets 2. Running alerts whose config no longer
        /// exists are unbound for that target through RemoveHostFromAlert.
        /// </summary>
        public IEnumerable<AlertConfigWithTargetInfo> GetAlertsForTargets(object rawTargets)
        {
            var targets =
                ((IEnumerable<object>)rawTargets)
                    .Cast<object>()
                    .Select(o => ConvertExpando<AlertTarget>(o));

            Dictionary<AlertConfig, AlertConfigWithTargetInfo> alertConfigs = new Dictionary<AlertConfig, AlertConfigWithTargetInfo>();

            // Snapshot of the running list, so the loops below are unaffected when
            // RemoveHostFromAlert changes it.
            List<Alert> runningAlerts = ReadConfigsLocked((c, running) => running.ToList());

            foreach (var target in targets)
            {
                List<int> invalidAlertIds = new List<int>();

                IHost targetHost = GetHostByID(target.SessionID, target.HostID);
                foreach (var binding in runningAlerts.Where(x => x.Collector.SessionID == target.SessionID && x.Host.HostID == target.HostID))
                {
                    AlertConfig config = ReadConfigsLocked(c => c.AlertConfigs.FirstOrDefault(a => a.ID == binding.AlertID));

                    if (config == null)
                    {
                        invalidAlertIds.Add(binding.AlertID);
                        continue;
                    }

                    if (alertConfigs.ContainsKey(config))
                    {
                        AlertConfigWithTargetInfo c = alertConfigs[config];
                        c.Targets++;
                    }
                    else
                    {
                        var c = new AlertConfigWithTargetInfo()
                        {
                            Config = config,
                            Targets = 1
                        };
                        alertConfigs.Add(config, c);
                    }
                }

                // Runs after the target's loop has finished, because RemoveHostFromAlert takes the
                // write lock and changes the bindings.
                foreach (int alertId in invalidAlertIds)
                {
                    RemoveHostFromAlert(alertId, target.SessionID, target.HostID);
                }
            }

            return alertConfigs.Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Lists every alert config, counting how many of the supplied targets have an exact
        /// binding to it. For example, targets A and B with alert 4 bound only to A give Targets 1.
        /// All of the alert's mask bindings are attached, but masks add nothing to the count.
        /// </summary>
        public IEnumerable<AlertConfigWithTargetInfo> GetAlertConfigsWithTargetInfo(object rawTargets)
        {
            var targets =
                ((IEnumerable<object>)rawTargets)
                    .Cast<object>()
                    .Select(x => ConvertExpando<AlertTarget>(x));

            var ret = new List<AlertConfigWithTargetInfo>();
            var alertConfigsCopy = ReadConfigsLocked(c => c.AlertConfigs.ToList());
            foreach (AlertConfig config in alertConfigsCopy)
            {
                List<SessionHostAlertBinding> bindings = ReadConfigsLocked(c => c.SessionHostAlertBindings.Where(x => x.AlertID == config.ID).ToList());
                List<HostMaskAlertBinding> masksCopy = ReadConfigsLocked(c => c.HostMaskAlertBindings.Where(x => x.AlertID == config.ID).ToList());

                AlertConfigWithTargetInfo alertConfigWithTargetInfo = new AlertConfigWithTargetInfo
                {
                    Config = config,
                    // Count targets that have a session id and host id that match a session host binding which
                    // has an alert id that matches the current alert.
                    Targets = targets.Count(x => bindings.Any(y => y.SessionID == x.SessionID && y.HostID == x.HostID))
                };

                if (masksCopy.Any())
                {
                    foreach (var mask in masksCopy)
                    {
                        alertConfigWithTargetInfo.Masks.Add(mask);
                    }
                }

                ret.Add(alertConfigWithTargetInfo);
            }

            return ret;
        }

        /// <summary>
        /// Returns an empty string when no mask binding has that ID or its mask is null.
        /// </summary>
        public string GetMaskFromMaskId(int maskId)
        {
            HostMaskAlertBinding mask = ReadConfigsLocked(
                c => c.HostMaskAlertBindings.FirstOrDefault(x => x.ID == maskId)
            );
            return mask?.IPMask?.ToString() ?? "";
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an unregistered type ID.
        /// </summary>
        public string GetAlertActionName(string alertActionTypeID)
        {
            return AlertActions[alertActionTypeID].Name;
        }

        public IEnumerable<AlertLogEntry> GetAlertLogEntries()
        {
            return
                _storage
                .ExtractMethod()
                .ToList();
        }

        /// <summary>
        /// Covers only exact session and host bindings; mask bindings are not included.
        /// </summary>
        public IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID)
        {
            return ReadConfigsLocked(c => c.SessionHostAlertBindings.Where(x => x.SessionID == sessionID)
                                    .Select(x => new SessionAlertConfig { AlertID = x.AlertID, HostID = x.HostID }).ToList()
                                    );
        }

        /// <summary>
        /// Completes synchronously and returns the registry's live Values collection.
        /// </summary>
        public Task<IEnumerable<AlertConditionType>> GetRegisteredConditionsAsync()
        {
            return Task.FromResult<IEnumerable<AlertConditionType>>(AlertConditions.Values);
        }

        /// <summary>
        /// Binds the alert to an IP mask: maskID 0 adds a binding, another ID edits that binding.
        /// Returns the mask's text, or null when the alert already has that mask.
        /// </summary>
        public string AddMaskToAlert(int alertID, int maskID, string mask)
        {
            // Parse runs before the duplicate check, so a malformed mask fails here without
            // changing anything.
            IpMask ipMask = IpMask.Parse(mask);
            // The binding being edited is excluded by its own ID, so saving an unchanged mask
            // under its own ID is not counted as a duplicate.
            HostMaskAlertBinding existing = ReadConfigsLocked(c => c.HostMaskAlertBindings.FirstOrDefault(x => x.AlertID == alertID && x.ID != maskID && x.IPMask.Equal(ipMask)));
            if (existing != null)
            {
                return null;
            }
            UpsertHostMask(maskID == 0 ? (int?)null : maskID, alertID, mask, 0);
            return ipMask.ToString();
        }

        /// <summary>
        /// A null maskId adds a binding unless one with the same alert, mask and port already
        /// exists. Any other ID edits that binding and restarts the alert's running instances.
        /// Adding starts nothing here; new mask bindings take effect when
        /// EnsureRunningAlertsForHost runs for a host.
        /// </summary>
        public void UpsertHostMask(int? maskId, int alertId, string ipMask, int port)
        {
            if (maskId == null)
            {
                // Add
                HostMaskAlertBinding hostMask = new HostMaskAlertBinding
                {
                    AlertID = alertId,
                    IPMask = IpMask.Parse(ipMask),
                    Port = port
                };

                // The existence check and the add share one write-lock section, so two concurrent
                // adds cannot both pass the check.
                ModifyConfigsLocked(c =>
                {
                    bool found = c.HostMaskAlertBindings.Any(
                        x => x.AlertID == hostMask.AlertID &&
                        x.IPMask.Equal(hostMask.IPMask) &&
                        x.Port == hostMask.Port);


                    if (!found)
                    {
                        _storage.JoinBookmark(hostMask);
                        c.HostMaskAlertBindings.Add(hostMask);
                    }
                });
            }
            else if(maskId != null)
            {
                // Upsert

                HostMaskAlertBinding targetMask = ReadConfigsLocked(
                    c => c.HostMaskAlertBindings.First(x => x.ID == maskId.Value));

                // The binding is out of the in-memory list while its mask and port change and
                // storage is updated; it is then added back at the end of the list.
                ModifyConfigsLocked(c => {
                    bool r = c.HostMaskAlertBindings.Remove(targetMask);
                });

                targetMask.IPMask = IpMask.Parse(ipMask);
                targetMask.Port = port;

                _storage.JoinBookmark(targetMask);
                ModifyConfigsLocked(c =>
                {
                    c.HostMaskAlertBindings.Add(targetMask);
                });

                List<Alert> alerts = ReadConfigsLocked((c, runningAlerts) => runningAlerts.Where(a => a.AlertID == alertId).ToList());

                foreach (Alert alert in alerts)
                {
                    alert.Stop();
                    ModifyConfigsLocked((a, runningAlerts) => { bool r = runningAlerts.Remove(alert); });

                    // Restarts only the instances already running, on their existing collector and
                    // host; hosts that newly match the edited mask are not started here.
                    Alert reconstructedOriginalAlert = CreateAlertFromConfig(alert.AlertID, alert.Collector, alert.Host, true);
                }
            }
        }
    }
}
