using System;
using Seldevel.ExceptionManagement;

namespace Seldevel.Licensing
{
    /// <summary>
    /// The licence as the engine, the alerts and the settings read it (the members they call): the
    /// local state (IconList) and its remote copy (RemoteLicense) both implement it.
    /// </summary>
    public interface ILicense : IDisposable
    {
        string ID { get; }
        LicenseStatusMode EffectiveMode { get; }
        LicenseStatusMode EntitledMode { get; }
        LicenseType LicenseType { get; }
        bool Entitled { get; }
        bool IsOK { get; }
        EntitlementSource Source { get; }
        InvalidReason InvalidReason { get; }
        ExceptionBundle ExceptionBundle { get; }
        string LicenseKeyCode { get; }
        DateTime MaintenanceGoodThrough { get; }
        bool IsSubscription { get; }
        bool CloudConnectEnabled { get; }
        bool IsFreeMode();
        bool IsProMode();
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
