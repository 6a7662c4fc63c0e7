/*
 * Client-side proxy for the alert system that forwards each call to a remote side through the
 * Remotable base. Most methods send their member name, taken from GetMemberName, plus their
 * arguments in parameter order through DoRemoteFunction, and return the typed result where there
 * is one. The two events attach and detach handlers through the base by event name. The four
 * configuration properties throw InvalidOperationException on read, and GetAlertActionName answers
 * locally.
 */
using Remoting;
using System;
using System.Collections.Generic;
using Seldevel.Alerts;
using Seldevel.Licensing;
using Seldevel.Settings.Server;

namespace CoreLib
{
    public class AlertSystemClient : Remotable, IAlertSystem
    {
        /// <summary>
        /// The session ID and transport go to the Remotable base, which the remote calls and event
        /// subscriptions below depend on.
        /// </summary>
        public AlertSystemClient(string sessionID, IClientTransport client) : base(sessionID, client) { }

        /// <summary>
        /// This property and the next three cannot be read through this client: each throws
        /// InvalidOperationException.
        /// </summary>
        public EmailSettings EmailSettings => throw new InvalidOperationException();

        public ConditionStateTrigger[] ConditionStateTriggers => throw new InvalidOperationException();

        public ToolboxScope PingServer => throw new InvalidOperationException();

        public ILicenseService LicenseService => throw new InvalidOperationException();

        public event MemorySettings ClientAlertActionFired
        {
            // The handler is registered under the event's name string, so nameof keeps that key
            // tied to the member if it is renamed.
            add => base.SubscribeEvent(value, nameof(ClientAlertActionFired));
            remove => base.UnsubscribeEvent(value, nameof(ClientAlertActionFired));
        }

        public event DeploymentTree ClientAlertActionTested
        {
            add => base.SubscribeEvent(value, nameof(ClientAlertActionTested));
            remove => base.UnsubscribeEvent(value, nameof(ClientAlertActionTested));
        }

        public string GetAlertActionName(string alertActionTypeID)
        {
            // Returns the same text for every type ID without any remote call; the argument is
            // ignored.
            return "Alert";
        }

        public IEnumerable<AlertLogEntry> GetAlertLogEntries()
        {
            // GetMemberName(nameof(...)) names the remote target, so a method name must match the
            // remote member it stands for.
            return DoRemoteFunction<IEnumerable<AlertLogEntry>>(GetMemberName(nameof(GetAlertLogEntries)));
        }

        public IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID)
        {
            return DoRemoteFunction<IEnumerable<ISessionAlertConfig>>(GetMemberName(nameof(GetAllAlertConfigsForSession)), sessionID);
        }

        public void AddHostToAlert(int alertID, string sessionID, int hostID)
        {
            // Uses the DoRemoteFunction form with no result type, because this call returns
            // nothing.
            DoRemoteFunction(GetMemberName(nameof(AddHostToAlert)), alertID, sessionID, hostID);
        }

        public string AddMaskToAlert(int alertID, int maskID, string mask)
        {
            return DoRemoteFunction<string>(GetMemberName(nameof(AddMaskToAlert)), alertID, maskID, mask);
        }

        public void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles)
        {
            DoRemoteFunction(GetMemberName(nameof(SaveAlertConfigs)), configBundles);
        }

        public int GetAlertConfigCount()
        {
            return DoRemoteFunction<int>(GetMemberName(nameof(GetAlertConfigCount)));
        }
    }
}
