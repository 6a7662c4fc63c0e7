using System;
using System.Collections.Generic;
using Seldevel.ExceptionManagement;

namespace Seldevel.Licensing
{
    /// <summary>
    /// The licence as the engine, the alerts and the UI read it: the local state (IconList) and its
    /// remote copy (RemoteLicense) both implement it.
    /// </summary>
    public interface ILicense : IDisposable
    {
        string ID { get; }
        LicenseStatusMode EffectiveMode { get; }
        LicenseStatusMode EntitledMode { get; }
        LicenseStatusMode AttemptedMode { get; }
        List<LicenseStatusMode> AllowedModes { get; }
        LicenseType LicenseType { get; }
        bool Entitled { get; }
        bool IsOK { get; }
        bool Registered { get; }
        EntitlementSource Source { get; }
        InvalidReason InvalidReason { get; }
        ExceptionBundle ExceptionBundle { get; }
        bool Applied { get; }
        bool ServerCheckPending { get; }
        string MessageForUser { get; }
        bool ActiveTrial { get; }
        bool TrialExpired { get; }
        int TrialDaysRemaining { get; }
        int DaysRunInTrial { get; }
        DateTime TrialExpirationDate { get; }
        int TrialRunCount { get; }
        DateTime InstallDate { get; }
        string Username { get; }
        string Email { get; }
        string LicenseKeyCode { get; }
        string MachineID { get; }
        int LicenseCount { get; }
        string LicenseCountString { get; }
        string ProgramVersion { get; }
        DateTime BuildDate { get; }
        DateTime IssueDate { get; }
        DateTime? StopDate { get; }
        DateTime ExpirationDate { get; }
        DateTime MaintenanceGoodThrough { get; }
        string MaintenanceMessage { get; }
        string MaintenanceURL { get; }
        string OveruseOverrideKey { get; }
        string OveruseMessage { get; }
        bool CanContinueOveruse { get; }
        bool IsSubscription { get; }
        DateTime SubscriptionRenewalDate { get; }
        bool SubscriptionNeedsServerCheck { get; }
        SubscriptionStatus SubscriptionStatus { get; }
        bool CloudConnectEnabled { get; }
        bool SimulatorEnabled { get; }
        string[] DebugInfo { get; }
        bool HasServerFlag(string FlagName);
        string ServerValue(string ParamName);
        void Apply(LicenseStatusMode effectiveMode);
        void ContinueOveruse();
        void RefreshFromServer();
        void LockLicense();
        bool IsFreeMode();
        bool IsStdMode();
        bool IsProMode();
        bool IsCloudConnectEnabled();
        bool IsMaintenanceActive();
    }

    /// <summary>
    /// The licence service (ImageProvider) as the engine, the alerts and a remote licence call it.
    /// </summary>
    public interface ILicenseService
    {
        ILicense GetCurrent();
        void ApplyLicense(string licenseID, LicenseStatusMode mode);
        void ContinueOveruse(string licenseID);
        void RefreshFromServer(string licenseID);
        string[] GetDebugInfo(bool incBundleValues = true, bool includeKey = true);
    }

    /// <summary>
    /// LimitedTrial limits the data export of a trial licence; every other licence is Full.
    /// </summary>
    public enum LicenseType
    {
        Full,
        LimitedTrial
    }
}
