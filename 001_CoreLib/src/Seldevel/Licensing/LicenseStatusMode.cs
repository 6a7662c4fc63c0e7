namespace Seldevel.Licensing
{
    /// <summary>
    /// Free, Standard and Professional carry the values of LicenseTypeShim; the licence server
    /// sends them as integers. NotSetYet is 0: a licence that was validated but never applied, and
    /// a fresh stored SolutionFactory, hold it, and ApplyLicense reads it as "use the stored mode".
    /// </summary>
    public enum LicenseStatusMode
    {
        Unknown = -1,
        NotSetYet = 0,
        Standard = 1,
        Professional = 3,
        Free = 100
    }

    /// <summary>
    /// Values of SubscriptionStatusShim; NeedsRenewal follows them.
    /// </summary>
    public enum SubscriptionStatus
    {
        Terminated = 0,
        Active = 1,
        Cancelled = 2,
        Failed = 3,
        ExpiredNoServer = 4,
        NeedsRenewal = 5
    }

    public enum EntitlementSource
    {
        None = 0,
        Trial,
        KeyCode,
        Bundle
    }

    public enum InvalidReason
    {
        None = 0,
        InvalidKeyString,
        InvalidSignature,
        WrongProduct,
        VersionMismatch,
        KeyCodeMismatch,
        MachineIDMismatch,
        KeyNotOK,
        TempKeyExpired,
        TrialExpired,
        StopTimeExpired,
        MaintenanceExpired,
        KeyMaintenanceExpired,
        SubscriptionExpired,
        BundleExpired,
        EditionNotEntitled,
        EffectiveModeNotEntitled,
        Overuse,
        ServerCheckRequired
    }
}
