namespace Seldevel.Licensing
{
    /// <summary>
    /// Free, Standard and Professional carry the values of LicenseTypeShim; the licence server
    /// sends them as integers.
    /// </summary>
    public enum LicenseStatusMode
    {
        NotSetYet = -1,
        Unknown = 0,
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
