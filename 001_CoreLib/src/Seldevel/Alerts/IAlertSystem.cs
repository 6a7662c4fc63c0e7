namespace Seldevel.Alerts
{
    using Seldevel.Settings.Server;
    using System.Collections.Generic;
    using CoreLib;
    using Seldevel.Licensing;

    public interface IAlertSystem
    {
        event MemorySettings ClientAlertActionFired;
        event DeploymentTree ClientAlertActionTested;

        /// <summary>
        /// Read-only for callers.
        /// </summary>
        EmailSettings EmailSettings { get; }

        ToolboxScope PingServer { get; }

        ILicenseService LicenseService { get; }

        /// <summary>
        /// Returns an array; an empty array means no triggers.
        /// </summary>
        ConditionStateTrigger[] ConditionStateTriggers { get; }

        string GetAlertActionName(string alertActionTypeID);

        /// <summary>
        /// Lazily enumerable; each enumeration may query again.
        /// </summary>
        IEnumerable<AlertLogEntry> GetAlertLogEntries();

        IEnumerable<ISessionAlertConfig> GetAllAlertConfigsForSession(string sessionID);

        /// <summary>
        /// Takes a batch of bundles in one call.
        /// </summary>
        void SaveAlertConfigs(IEnumerable<AlertComponentConfigBundle> configBundles);

        // Used to add a host to an already existing alert.
        void AddHostToAlert(int alertID, string sessionID, int hostID);

        // Used to add a mask to an already existing alert
        // maskID to determine mask type.
        // returns generated masking name if masking is added to alert.
        // Masking will not be added if the generated masking name collides with an existing filter name.
        // Return null if masking wasn't created.
        string AddMaskToAlert(int alertID, int maskID, string mask);

        /// <summary>
        /// Returns a count, so zero means no alert configs exist.
        /// </summary>
        int GetAlertConfigCount();
    }
}
