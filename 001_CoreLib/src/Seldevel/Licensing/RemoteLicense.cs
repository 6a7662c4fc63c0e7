/*
 * Holds a snapshot of license data and answers ILicense queries from it. The copying constructor
 * fills every property from an IconList and then locks the object. After that, setters that call
 * EnsureUnlocked throw, while the rest stay writable. Apply, ContinueOveruse and RefreshFromServer
 * pass the license ID to an ILicenseService, which must first be supplied through LoadPackage. The
 * mode and maintenance checks pass this object to SolutionScope, so they read the current
 * effective mode and dates.
 */
using System;
using System.Collections.Generic;
using CoreLib;
using Remoting;
using Seldevel.ExceptionManagement;

namespace Seldevel.Licensing
{
    [ConstructClass((ConstructType)3)]
    public class RemoteLicense : ILicense, IDisposable
    {
        /// <summary>
        /// Null until LoadPackage runs; each service-forwarding method dereferences it, so calling
        /// one earlier throws NullReferenceException.
        /// </summary>
        private ILicenseService licenseService;
        /// <summary>
        /// Set only by LockLicense; while true, every guarded setter throws before changing its
        /// field.
        /// </summary>
        private bool locked;
        private bool activeTrial;
        /// <summary>
        /// Holds the list reference it is given, so later changes by the owner of that list show up
        /// in UnregisterServer; null means no mode is allowed.
        /// </summary>
        private List<LicenseStatusMode> allowedModes;
        private bool applied;
        private DateTime buildDate;
        private bool canContinueOveruse;
        private int daysRunInTrial;
        private LicenseStatusMode entitledMode;
        private LicenseStatusMode effectiveMode;
        private LicenseStatusMode attemptedMode;
        private ExceptionBundle exceptionBundle;
        private DateTime expirationDate;
        private DateTime? stopDate;
        private string id;
        private DateTime installDate;
        private InvalidReason invalidReason;
        private bool isSubscription;
        private DateTime issueDate;
        private int licenseCount;
        private string licenseKeyCode;
        private string machineID;
        private DateTime maintenanceGoodThrough;
        private string maintenanceMessage;
        private string maintenanceURL;
        private string messageForUser;
        private string overuseMessage;
        private string overuseOverrideKey;
        private string programVersion;
        private bool serverCheckPending;
        private bool simulatorEnabled;
        private EntitlementSource source;
        private bool subscriptionNeedsServerCheck;
        private DateTime subscriptionRenewalDate;
        private SubscriptionStatus subscriptionStatus;
        private int trialDaysRemaining;
        private string email;
        private DateTime trialExpirationDate;
        private bool trialExpired;
        private int trialRunCount;
        private string username;
        private bool reserved;
        private bool cloudConnectEnabled;
        /// <summary>
        /// Holds the result of SelectionStack.HideDevice applied to a clone of the assigned array.
        /// </summary>
        private string[] debugInfo;

        /// <summary>
        /// Leaves every field at its default and the object unlocked, so all setters work until
        /// LockLicense is called.
        /// </summary>
        public RemoteLicense()
        {
        }
        /// <summary>
        /// Each property is copied through its setter, and LockLicense has to come last: the
        /// guarded setters would throw if the lock were taken earlier.
        /// </summary>
        public RemoteLicense(IconList license)
        {
            this.AllowedModes = license.AllowedModes;
            this.EffectiveMode = license.EffectiveMode;
            this.Applied = license.Applied;
            this.AttemptedMode = license.AttemptedMode;
            this.BuildDate = license.BuildDate;
            this.CanContinueOveruse = license.CanContinueOveruse;
            this.DaysRunInTrial = license.DaysRunInTrial;
            this.EntitledMode = license.EntitledMode;
            this.ExceptionBundle = license.ExceptionBundle;
            this.ExpirationDate = license.ExpirationDate;
            this.ID = license.ID;
            this.InstallDate = license.InstallDate;
            this.InvalidReason = license.InvalidReason;
            this.IsSubscription = license.IsSubscription;
            this.IssueDate = license.IssueDate;
            this.LicenseCount = license.LicenseCount;
            this.LicenseKeyCode = license.LicenseKeyCode;
            this.MachineID = license.MachineID;
            this.MaintenanceGoodThrough = license.MaintenanceGoodThrough;
            this.MaintenanceMessage = license.MaintenanceMessage;
            this.MaintenanceURL = license.MaintenanceURL;
            this.MessageForUser = license.MessageForUser;
            this.OveruseMessage = license.OveruseMessage;
            this.OveruseOverrideKey = license.OveruseOverrideKey;
            this.ProgramVersion = license.ProgramVersion;
            this.ServerCheckPending = license.ServerCheckPending;
            this.SimulatorEnabled = license.SimulatorEnabled;
            this.Source = license.Source;
            this.SubscriptionNeedsServerCheck = license.SubscriptionNeedsServerCheck;
            this.SubscriptionRenewalDate = license.SubscriptionRenewalDate;
            this.SubscriptionStatus = license.SubscriptionStatus;
            this.ActiveTrial = license.ActiveTrial;
            this.TrialDaysRemaining = license.TrialDaysRemaining;
            this.TrialExpirationDate = license.TrialExpirationDate;
            this.StopDate = license.StopDate;
            this.TrialExpired = license.TrialExpired;
            this.TrialRunCount = license.TrialRunCount;
            this.Username = license.Username;
            this.Email = license.Email;
            this.DebugInfo = license.DebugInfo;
            this.CloudConnectEnabled = license.CloudConnectEnabled;
            this.LockLicense();
        }

        /// <summary>
        /// Public and one-way from outside; no public member here clears the lock again.
        /// </summary>
        public void LockLicense()
        {
            this.locked = true;
        }
        private void Unlock()
        {
            this.locked = false;
        }
        /// <summary>
        /// Called first in each guarded setter, so a locked object keeps its old value instead of
        /// ending up half-updated.
        /// </summary>
        private void EnsureUnlocked()
        {
            if (this.locked)
                throw new Exception(StreamEventArgs.HideDevice(39878));
        }

        /// <summary>
        /// True for a Bundle or KeyCode source; any other source, Trial for example, gives false.
        /// </summary>
        public bool Registered
        {
            get
            {
                if (this.Source != EntitlementSource.Bundle)
                    return this.Source == EntitlementSource.KeyCode;
                return true;
            }
        }

        /// <summary>
        /// True when the effective mode is in the allowed list; a null list gives false.
        /// </summary>
        public bool Entitled
        {
            get
            {
                return this.UnregisterServer();
            }
        }

        /// <summary>
        /// Both conditions must hold. For example, attempted Professional with entitled Standard
        /// gives false without looking at AllowedModes; attempted and entitled both Standard gives
        /// the Entitled result.
        /// </summary>
        public bool IsOK
        {
            get
            {
                if (this.AttemptedMode == this.EntitledMode)
                    return this.Entitled;
                return false;
            }
        }

        public bool ActiveTrial
        {
            get
            {
                return this.activeTrial;
            }
            set
            {
                this.EnsureUnlocked();
                this.activeTrial = value;
            }
        }

        /// <summary>
        /// Not guarded, so the allowed list can still be swapped after locking, which changes
        /// Entitled and IsOK.
        /// </summary>
        public List<LicenseStatusMode> AllowedModes
        {
            get
            {
                return this.allowedModes;
            }
            set
            {
                this.allowedModes = value;
            }
        }

        public bool Applied
        {
            get
            {
                return this.applied;
            }
            set
            {
                this.EnsureUnlocked();
                this.applied = value;
            }
        }

        public DateTime BuildDate
        {
            get
            {
                return this.buildDate;
            }
            set
            {
                this.EnsureUnlocked();
                this.buildDate = value;
            }
        }

        /// <summary>
        /// Not guarded; it stays writable after locking, like the other setters without
        /// EnsureUnlocked.
        /// </summary>
        public bool CanContinueOveruse
        {
            get
            {
                return this.canContinueOveruse;
            }
            set
            {
                this.canContinueOveruse = value;
            }
        }

        public int DaysRunInTrial
        {
            get
            {
                return this.daysRunInTrial;
            }
            set
            {
                this.EnsureUnlocked();
                this.daysRunInTrial = value;
            }
        }

        /// <summary>
        /// Compared with AttemptedMode in IsOK, and read by the entitled-mode texts in
        /// SolutionScope.
        /// </summary>
        public LicenseStatusMode EntitledMode
        {
            get
            {
                return this.entitledMode;
            }
            set
            {
                this.EnsureUnlocked();
                this.entitledMode = value;
            }
        }

        /// <summary>
        /// Read by Entitled and by IsFreeMode, IsStdMode and IsProMode; locking fixes it, so those
        /// answers change only if AllowedModes changes.
        /// </summary>
        public LicenseStatusMode EffectiveMode
        {
            get
            {
                return this.effectiveMode;
            }
            set
            {
                this.EnsureUnlocked();
                this.effectiveMode = value;
            }
        }

        public LicenseStatusMode AttemptedMode
        {
            get
            {
                return this.attemptedMode;
            }
            set
            {
                this.EnsureUnlocked();
                this.attemptedMode = value;
            }
        }

        public ExceptionBundle ExceptionBundle
        {
            get
            {
                return this.exceptionBundle;
            }
            set
            {
                this.exceptionBundle = value;
            }
        }

        public DateTime ExpirationDate
        {
            get
            {
                return this.expirationDate;
            }
            set
            {
                this.expirationDate = value;
            }
        }

        /// <summary>
        /// Null means no stop date was set; the value type is not replaced by a default date.
        /// </summary>
        public DateTime? StopDate
        {
            get
            {
                return this.stopDate;
            }
            set
            {
                this.EnsureUnlocked();
                this.stopDate = value;
            }
        }

        /// <summary>
        /// The key passed to every ILicenseService call, so it must be set before Apply,
        /// ContinueOveruse or RefreshFromServer.
        /// </summary>
        public string ID
        {
            get
            {
                return this.id;
            }
            set
            {
                this.EnsureUnlocked();
                this.id = value;
            }
        }

        public DateTime InstallDate
        {
            get
            {
                return this.installDate;
            }
            set
            {
                this.EnsureUnlocked();
                this.installDate = value;
            }
        }

        public InvalidReason InvalidReason
        {
            get
            {
                return this.invalidReason;
            }
            set
            {
                this.EnsureUnlocked();
                this.invalidReason = value;
            }
        }

        public bool IsSubscription
        {
            get
            {
                return this.isSubscription;
            }
            set
            {
                this.EnsureUnlocked();
                this.isSubscription = value;
            }
        }

        public DateTime IssueDate
        {
            get
            {
                return this.issueDate;
            }
            set
            {
                this.issueDate = value;
            }
        }

        public int LicenseCount
        {
            get
            {
                return this.licenseCount;
            }
            set
            {
                this.licenseCount = value;
            }
        }

        /// <summary>
        /// Built on each read from LicenseCount with the current culture, e.g. 5 gives "5".
        /// </summary>
        public string LicenseCountString
        {
            get
            {
                return this.LicenseCount.ToString();
            }
        }

        /// <summary>
        /// Used by SolutionScope.DeployConfig; a null or empty key code leaves that URL without the
        /// key parameter.
        /// </summary>
        public string LicenseKeyCode
        {
            get
            {
                return this.licenseKeyCode;
            }
            set
            {
                this.EnsureUnlocked();
                this.licenseKeyCode = value;
            }
        }

        public string MachineID
        {
            get
            {
                return this.machineID;
            }
            set
            {
                this.EnsureUnlocked();
                this.machineID = value;
            }
        }

        /// <summary>
        /// Compared with the current time in IsMaintenanceActive; when that check fails,
        /// IsSubscription decides the result.
        /// </summary>
        public DateTime MaintenanceGoodThrough
        {
            get
            {
                return this.maintenanceGoodThrough;
            }
            set
            {
                this.EnsureUnlocked();
                this.maintenanceGoodThrough = value;
            }
        }

        public string MaintenanceMessage
        {
            get
            {
                return this.maintenanceMessage;
            }
            set
            {
                this.maintenanceMessage = value;
            }
        }

        public string MaintenanceURL
        {
            get
            {
                return this.maintenanceURL;
            }
            set
            {
                this.maintenanceURL = value;
            }
        }

        public string MessageForUser
        {
            get
            {
                return this.messageForUser;
            }
            set
            {
                this.EnsureUnlocked();
                this.messageForUser = value;
            }
        }

        public string OveruseMessage
        {
            get
            {
                return this.overuseMessage;
            }
            set
            {
                this.overuseMessage = value;
            }
        }

        public string OveruseOverrideKey
        {
            get
            {
                return this.overuseOverrideKey;
            }
            set
            {
                this.overuseOverrideKey = value;
            }
        }

        public string ProgramVersion
        {
            get
            {
                return this.programVersion;
            }
            set
            {
                this.EnsureUnlocked();
                this.programVersion = value;
            }
        }

        public bool ServerCheckPending
        {
            get
            {
                return this.serverCheckPending;
            }
            set
            {
                this.serverCheckPending = value;
            }
        }

        public bool SimulatorEnabled
        {
            get
            {
                return this.simulatorEnabled;
            }
            set
            {
                this.simulatorEnabled = value;
            }
        }

        /// <summary>
        /// Decides Registered and LicenseType: Trial gives LimitedTrial and not registered, Bundle
        /// or KeyCode gives registered.
        /// </summary>
        public EntitlementSource Source
        {
            get
            {
                return this.source;
            }
            set
            {
                this.EnsureUnlocked();
                this.source = value;
            }
        }

        public bool SubscriptionNeedsServerCheck
        {
            get
            {
                return this.subscriptionNeedsServerCheck;
            }
            set
            {
                this.subscriptionNeedsServerCheck = value;
            }
        }

        public DateTime SubscriptionRenewalDate
        {
            get
            {
                return this.subscriptionRenewalDate;
            }
            set
            {
                this.subscriptionRenewalDate = value;
            }
        }

        public SubscriptionStatus SubscriptionStatus
        {
            get
            {
                return this.subscriptionStatus;
            }
            set
            {
                this.subscriptionStatus = value;
            }
        }

        public int TrialDaysRemaining
        {
            get
            {
                return this.trialDaysRemaining;
            }
            set
            {
                this.EnsureUnlocked();
                this.trialDaysRemaining = value;
            }
        }

        public string Email
        {
            get
            {
                return this.email;
            }
            set
            {
                this.EnsureUnlocked();
                this.email = value;
            }
        }
        public DateTime TrialExpirationDate
        {
            get
            {
                return this.trialExpirationDate;
            }
            set
            {
                this.EnsureUnlocked();
                this.trialExpirationDate = value;
            }
        }

        public bool TrialExpired
        {
            get
            {
                return this.trialExpired;
            }
            set
            {
                this.EnsureUnlocked();
                this.trialExpired = value;
            }
        }

        public int TrialRunCount
        {
            get
            {
                return this.trialRunCount;
            }
            set
            {
                this.EnsureUnlocked();
                this.trialRunCount = value;
            }
        }

        public string Username
        {
            get
            {
                return this.username;
            }
            set
            {
                this.EnsureUnlocked();
                this.username = value;
            }
        }

        /// <summary>
        /// Not guarded, so IsCloudConnectEnabled can change after the object is locked.
        /// </summary>
        public bool CloudConnectEnabled
        {
            get
            {
                return this.cloudConnectEnabled;
            }
            set
            {
                this.cloudConnectEnabled = value;
            }
        }

        /// <summary>
        /// Sends only the ID and the requested mode to the service; this object's fields are not
        /// changed, so a locked snapshot keeps its old mode.
        /// </summary>
        public void Apply(LicenseStatusMode effectiveMode)
        {
            this.licenseService.ApplyLicense(this.ID, effectiveMode);
        }
        public void ContinueOveruse()
        {
            this.licenseService.ContinueOveruse(this.ID);
        }

        /// <summary>
        /// The detailed flag is ignored; the result is the same array DebugInfo returns.
        /// </summary>
        public string[] EnableEditor(bool detailed = true)
        {
            return this.DebugInfo;
        }

        public string[] DebugInfo
        {
            get
            {
                return this.debugInfo;
            }
            // The value must be non-null, since Clone is called on it before
            // SelectionStack.HideDevice.
            set
            {
                this.debugInfo = SelectionStack.HideDevice(value.Clone());
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for every flag name.
        /// </summary>
        public bool HasServerFlag(string FlagName)
        {
            throw new InvalidOperationException();
        }
        /// <summary>
        /// Throws InvalidOperationException for every parameter name.
        /// </summary>
        public string ServerValue(string ParamName)
        {
            throw new InvalidOperationException();
        }
        /// <summary>
        /// Asks the service to refresh by ID; the values held here stay as they are.
        /// </summary>
        public void RefreshFromServer()
        {
            this.licenseService.RefreshFromServer(this.ID);
        }

        /// <summary>
        /// Uses List.Contains with the enum's default equality, so the effective mode must appear
        /// in the list itself.
        /// </summary>
        public bool UnregisterServer()
        {
            if (this.AllowedModes != null)
                return this.AllowedModes.Contains(this.EffectiveMode);
            return false;
        }

        public void Dispose()
        {
        }
        /// <summary>
        /// Supplies the service the forwarding methods call; a later call replaces it.
        /// </summary>
        public void LoadPackage(ILicenseService licenseService)
        {
            this.licenseService = licenseService;
        }
        /// <summary>
        /// Only a Trial source maps to LimitedTrial; every other source, Bundle included, maps to
        /// Full.
        /// </summary>
        public LicenseType LicenseType => Source == EntitlementSource.Trial ? LicenseType.LimitedTrial : LicenseType.Full;

        /// <summary>
        /// Each check casts this to ILicense and asks SolutionScope; IsFreeMode is true only when
        /// EffectiveMode is Free.
        /// </summary>
        public bool IsFreeMode()
        {
            return CoreLib.SolutionScope.HideDevice((ILicense)this);
        }
        public bool IsStdMode()
        {
            return CoreLib.SolutionScope.EnableEditor((ILicense)this);
        }
        public bool IsProMode()
        {
            return CoreLib.SolutionScope.JoinBookmark((ILicense)this);
        }
        public bool IsCloudConnectEnabled()
        {
            return CoreLib.SolutionScope.UnregisterServer((ILicense)this);
        }
        /// <summary>
        /// Depends on MaintenanceGoodThrough, the current local time and IsSubscription, so the
        /// same snapshot can answer differently as time passes.
        /// </summary>
        public bool IsMaintenanceActive()
        {
            return CoreLib.SolutionScope.LoadPackage((ILicense)this);
        }

        /// <summary>
        /// Lets an IconList be used wherever a RemoteLicense is expected; the result is a locked
        /// copy built by the copying constructor.
        /// </summary>
        public static implicit operator RemoteLicense(IconList license)
        {
            return new RemoteLicense(license);
        }

        public static implicit operator IconList(RemoteLicense license)
        {
            return null;
        }
    }
}
