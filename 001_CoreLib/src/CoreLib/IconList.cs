/*
 * Holds the result of one license evaluation: where the entitlement came from (stored bundle, key
 * code, trial or none), the attempted, entitled and effective modes, the invalid reason, and the
 * details shown to the user. HideProcess reads the manager's saved settings and trial data and
 * picks one path in priority order: stored bundle, then key code, then trial, then free. Each path
 * ends in SetInvalid or SetEntitled. Most property setters go through EnsureUnlocked, so
 * evaluation code unlocks first; SetEntitled relocks afterwards and SetInvalid does not. Server
 * checks build a separate IconList from the reply and pass it to manager.AddStub. ShowConfig and
 * DisposeLine settle the effective mode and write it back to the settings, and ShowConfig also
 * arms scheduler timers that later call RevalidateLicense.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seldevel;
using Seldevel.Common;
using Seldevel.Licensing;
using Seldevel.ExceptionManagement;
using Seldevel.ExceptionManagement.Containers;

namespace CoreLib
{
    [Remoting.HasSurrogateType(typeof(Seldevel.Licensing.RemoteLicense))]
    public partial class IconList : ILicense, IDisposable
    {
        /// <summary>
        /// Manager passed to the constructor. It supplies saved settings, trial data, the scheduler
        /// and server calls, and it receives results through ViewConfig, AddStub and ApplyLicense.
        /// </summary>
        private ImageProvider manager;

        /// <summary>
        /// Bundle last given to EvaluateBundle; it stays null until then. Every bundle-backed
        /// property falls back to a default (MinValue, 0, empty or false) while it is null.
        /// </summary>
        private FileSettings bundle;

        private string serializedBundle;

        /// <summary>
        /// Set to true by EvaluateBundle only when the signature is invalid or an identity check
        /// fails. ApplyBundle reads it to decide whether to ask the server again. Nothing in this
        /// class sets it back to false.
        /// </summary>
        private bool retryWithServer;

        /// <summary>
        /// While true, EnsureUnlocked makes every guarded setter throw; SetInvalid, SetEntitled and
        /// ReduceGroup unlock before they write.
        /// </summary>
        private bool locked = false;

        private string id;

        /// <summary>
        /// Its setter skips EnsureUnlocked, so ApplyBundle and HideProcess can set it after
        /// SetEntitled has locked the object.
        /// </summary>
        private bool serverCheckPending = false;

        private ExceptionBundle exceptionBundle;

        private bool applied = false;

        /// <summary>
        /// Starts as the same EmulatorSite.HideDevice.EnableEditor value that EvaluateBundle
        /// compares with the bundle's BuildVersion.
        /// </summary>
        private string programVersion = EmulatorSite.HideDevice.EnableEditor;

        private string messageForUser;

        private SubscriptionStatus subscriptionStatus;

        /// <summary>
        /// Built by AddStub from the entitled mode and read by Entitled. It is null until
        /// SetInvalid or SetEntitled runs, and Entitled reads null as false.
        /// </summary>
        private List<LicenseStatusMode> allowedModes;

        private EntitlementSource source;

        /// <summary>
        /// Mode the evaluation granted; SetInvalid always sets it to Free.
        /// </summary>
        private LicenseStatusMode entitledMode;

        /// <summary>
        /// Mode in actual use, chosen by ReduceGroup from a requested mode.
        /// </summary>
        private LicenseStatusMode effectiveMode;

        /// <summary>
        /// Mode the key, bundle or trial asked for; it can differ from the entitled mode after a
        /// failure.
        /// </summary>
        private LicenseStatusMode attemptedMode;

        private string licenseKeyCode;

        private DateTime maintenanceGoodThrough;

        private InvalidReason invalidReason;

        private bool activeTrial;

        private bool trialExpired;

        private int trialDaysRemaining;

        private int daysRunInTrial;

        private DateTime trialExpirationDate;

        /// <summary>
        /// Backing field for TrialRunCount; ApplyTrial fills it from the same trial value it uses
        /// for DaysRunInTrial.
        /// </summary>
        public int afp;

        private DateTime installDate;

        private string username;

        private string email;

        private string machineID;

        private DateTime buildDate;


        /// <summary>
        /// Passed to FileSettings.QuoteNode when HideProcess decodes the stored bundle string.
        /// </summary>
        public static string keywordsInitialized = "requirejs/localdata";

        public IconList(ImageProvider root)
        {
            // ID is set while the new object is still unlocked, so the guarded setter does not
            // throw.
            ID = Guid.NewGuid().ToString();
            manager = root;
            // The manager receives this instance before MachineID is filled in on the next line.
            manager.ViewConfig(this);
            MachineID = EmulatorSite.ProductInfo.EnableEditor;
        }

        #region Lock & Edit Checks
        /// <summary>
        /// Once locked, every setter that calls EnsureUnlocked throws until an internal path
        /// unlocks the object.
        /// </summary>
        public void LockLicense()
        {
            locked = true;
        }

        private void Unlock()
        {
            locked = false;
        }

        /// <summary>
        /// ServerCheckPending, ExceptionBundle, SubscriptionStatus and AllowedModes skip this check
        /// and stay writable while the object is locked.
        /// </summary>
        private void EnsureUnlocked()
        {
            if (locked)
            {
                throw new Exception("Failed attempt to edit locked object");
            }
        }

        #endregion

        #region Properties
        public string ID
        {
            get
            {
                return id;
            }
            set
            {
                EnsureUnlocked();
                id = value;
            }
        }

        public bool ServerCheckPending
        {
            get
            {
                return serverCheckPending;
            }
            set
            {
                serverCheckPending = value;
            }
        }

        public ExceptionBundle ExceptionBundle
        {
            get
            {
                return exceptionBundle;
            }
            set
            {
                exceptionBundle = value;
            }
        }

        public bool Applied
        {
            get
            {
                return applied;
            }
            set
            {
                EnsureUnlocked();
                applied = value;
            }
        }

        public string MessageForUser
        {
            get
            {
                return messageForUser;
            }
            set
            {
                EnsureUnlocked();
                messageForUser = value;
            }
        }

        public SubscriptionStatus SubscriptionStatus
        {
            get
            {
                return subscriptionStatus;
            }
            set
            {
                subscriptionStatus = value;
            }
        }

        /// <summary>
        /// Requires both that the mode asked for was granted and that the effective mode is
        /// allowed. Example: a Professional key that fails leaves AttemptedMode Professional and
        /// EntitledMode Free, so this is false.
        /// </summary>
        public bool IsOK => AttemptedMode == EntitledMode && Entitled;

        public List<LicenseStatusMode> AllowedModes
        {
            get
            {
                return allowedModes;
            }
            set
            {
                allowedModes = value;
            }
        }

        public EntitlementSource Source
        {
            get
            {
                return source;
            }
            set
            {
                EnsureUnlocked();
                source = value;
            }
        }

        public LicenseStatusMode EntitledMode
        {
            get
            {
                return entitledMode;
            }
            set
            {
                EnsureUnlocked();
                entitledMode = value;
            }
        }

        public LicenseStatusMode EffectiveMode
        {
            get
            {
                return effectiveMode;
            }
            set
            {
                EnsureUnlocked();
                effectiveMode = value;
            }
        }

        public LicenseStatusMode AttemptedMode
        {
            get
            {
                return attemptedMode;
            }
            set
            {
                EnsureUnlocked();
                attemptedMode = value;
            }
        }

        public string LicenseKeyCode
        {
            get
            {
                return licenseKeyCode;
            }
            set
            {
                EnsureUnlocked();
                licenseKeyCode = value;
            }
        }

        public DateTime MaintenanceGoodThrough
        {
            get
            {
                return maintenanceGoodThrough;
            }
            set
            {
                EnsureUnlocked();
                maintenanceGoodThrough = value;
            }
        }

        public InvalidReason InvalidReason
        {
            get
            {
                return invalidReason;
            }
            set
            {
                EnsureUnlocked();
                invalidReason = value;
            }
        }

        /// <summary>
        /// Delegates to UnregisterServer: true only when EffectiveMode is in AllowedModes.
        /// </summary>
        public bool Entitled => UnregisterServer();

        /// <summary>
        /// Trial and None sources both count as not registered.
        /// </summary>
        public bool Registered => Source == EntitlementSource.Bundle || Source == EntitlementSource.KeyCode;

        public DateTime IssueDate
        {
            get
            {
                return bundle == null ? DateTime.MinValue : bundle.RequestIssuedTime;
            }
        }

        public DateTime? StopDate
        {
            get
            {
                return bundle?.StopDate;
            }
            set
            {
                throw new Exception("Not Implemented");
            }
        }

        public DateTime ExpirationDate
        {
            get
            {
                return bundle == null ? DateTime.MinValue : bundle.Expiration;
            }
        }

        public bool ActiveTrial
        {
            get
            {
                return activeTrial;
            }
            set
            {
                EnsureUnlocked();
                activeTrial = value;
            }
        }

        public bool TrialExpired
        {
            get
            {
                return trialExpired;
            }
            set
            {
                EnsureUnlocked();
                trialExpired = value;
            }
        }

        public int TrialDaysRemaining
        {
            get
            {
                return trialDaysRemaining;
            }
            set
            {
                EnsureUnlocked();
                trialDaysRemaining = value;
            }
        }

        public int DaysRunInTrial
        {
            get
            {
                return daysRunInTrial;
            }
            set
            {
                EnsureUnlocked();
                daysRunInTrial = value;
            }
        }

        public DateTime TrialExpirationDate
        {
            get
            {
                return trialExpirationDate;
            }
            set
            {
                EnsureUnlocked();
                trialExpirationDate = value;
            }
        }

        public int TrialRunCount
        {
            get
            {
                return afp;
            }
            set
            {
                EnsureUnlocked();
                afp = value;
            }
        }

        public DateTime InstallDate
        {
            get
            {
                return installDate;
            }
            set
            {
                EnsureUnlocked();
                installDate = value;
            }
        }

        public string Username
        {
            get
            {
                return username;
            }
            set
            {
                EnsureUnlocked();
                username = value;
            }
        }

        public string Email
        {
            get
            {
                return email;
            }
            set
            {
                EnsureUnlocked();
                email = value;
            }
        }

        public int LicenseCount
        {
            get
            {
                return bundle == null ? 0 : bundle.LicenseCount;
            }
            set
            {
                throw new Exception("Not Implemented");
            }
        }

        public string LicenseCountString => LicenseCount.ToString();

        public string MachineID
        {
            get
            {
                return machineID;
            }
            set
            {
                EnsureUnlocked();
                machineID = value;
            }
        }

        public string ProgramVersion
        {
            get
            {
                return programVersion;
            }
            set
            {
                EnsureUnlocked();
                programVersion = value;
            }
        }

        public bool HasServerFlag(string FlagName)
        {
            // Returns false when there is no bundle instead of reading Flags.
            return bundle == null ? false : bundle.Flags.Contains(FlagName);
        }

        public string ServerValue(string ParamName)
        {
            return bundle == null ? string.Empty : bundle.UnregisterServer(ParamName);
        }

        /// <summary>
        /// Requires a bundle with a non-null Groups collection that contains the literal group
        /// code.
        /// </summary>
        public bool SimulatorEnabled => bundle?.Groups != null && bundle.Groups.Contains("RT");

        public string OveruseOverrideKey
        {
            get
            {
                return bundle?.OveruseOverride;
            }
            set
            {
            }
        }

        public string OveruseMessage
        {
            get
            {
                return bundle == null ? String.Empty : bundle.OveruseMessage;
            }
            set
            {
            }
        }

        public bool CanContinueOveruse
        {
            get
            {
                return bundle?.CanOveruseOverride == true;
            }
            set
            {
            }
        }

        public string MaintenanceMessage
        {
            get
            {
                return bundle == null ? string.Empty : bundle.MaintenanceMessage;
            }
            set
            {
            }
        }

        public string MaintenanceURL
        {
            get
            {
                // Empty unless a bundle exists and VectorType.HideDevice accepts its
                // MaintenanceUrl with FormCollection.keywordsInitialized; only then is the URL's
                // original string returned.
                return bundle == null || !VectorType.HideDevice(bundle.MaintenanceUrl, FormCollection.keywordsInitialized) ? string.Empty : bundle.MaintenanceUrl.OriginalString;
            }
            set
            {
            }
        }

        public bool IsSubscription
        {
            get
            {
                return bundle?.IsSubscription == true;
            }
            set
            {
            }
        }

        public DateTime SubscriptionRenewalDate
        {
            get
            {
                return bundle != null ? bundle.SubRenew : DateTime.MinValue;
            }
            set
            {
            }
        }

        public bool SubscriptionNeedsServerCheck
        {
            get
            {
                // False without a bundle; otherwise the result is DiskInfo.HideDevice comparing
                // the renewal date with the current UTC time.
                return bundle != null && DiskInfo.HideDevice(bundle.SubRenew, DateTime.UtcNow);
            }
            set
            {
            }
        }

        public bool CloudConnectEnabled
        {
            get
            {
                return bundle?.CloudConnectEnabled == true;
            }
            set
            {
            }
        }

        public DateTime BuildDate
        {
            get
            {
                return buildDate;
            }
            set
            {
                EnsureUnlocked();
                buildDate = value;
            }
        }
        #endregion


        /// <summary>
        /// Evaluates a bundle with identity checks and sets the user name afterwards, so the
        /// caller's user replaces whatever UpdateDetails took from the bundle. A server retry is
        /// allowed only when the bundle did not just come from the server, so a server reply is not
        /// sent back for another check.
        /// </summary>
        public void ExtractEditor(FileSettings settings, string keyCode, string user)
        {
            // Evaluation can end in SetEntitled, which locks the object; that is why the user name
            // assignment below checks the lock first.
            ApplyBundle(settings, keyCode, false, !settings.FreshFromServer);



            // Unlocks just long enough for the guarded Username setter, and the finally block
            // restores the lock even if the setter throws.
            if (locked)
            {
                Unlock();
                try
                {
                    Username = user;
                }
                finally
                {
                    LockLicense();
                }
            }
            else
            {
                Username = user;
            }
        }

        /// <summary>
        /// Applies a key typed in by the user. The key is trimmed and upper-cased first, so "
        /// abcd-12 " is parsed as "ABCD-12". Username is set before parsing, so this throws if the
        /// object is locked.
        /// </summary>
        public void OrderXmlFile(string keyCode, string user)
        {
            keyCode = keyCode.Trim().ToUpper();
            Username = user;
            TextFileStack key = TextFileStack.HideProcess(keyCode, false);
            // An unparseable key is rejected with the parser's own message.
            if (!key.HideDevice)
            {
                SetInvalid(InvalidReason.InvalidKeyString, key.ExtractEditor);
            }
            else
            {
                // Only the two product codes in TextFileStack.PartitionInfo are accepted;
                // ApplyKeyCode then maps them to Standard or Professional and does the expiry
                // checks.
                if ((key.Product != TextFileStack.PartitionInfo.currentData) && (key.Product != TextFileStack.PartitionInfo.logID))
                {
                    SetInvalid(InvalidReason.WrongProduct, "Key is for a different product");
                }
                else
                {
                    ApplyKeyCode(key, user);
                }
            }
        }

        /// <summary>
        /// Main evaluation from stored state. Priority is a stored bundle, then a saved key code,
        /// then a trial, and otherwise free mode.
        /// </summary>
        public void HideProcess()
        {
            // Runs on the manager before the saved settings and trial data are read below.
            manager.BatchBuildImage();
            SolutionFactory settings = manager.HideProcess;
            FileSettings storedBundle = null;
            DomainDesigner trial = manager.ExtractEditor;
            MachineID = EmulatorSite.ProductInfo.EnableEditor;
            if (settings.EnableEditor)
            {
                // Decodes the saved bundle string; the same agt field is what SaveSettings writes.
                storedBundle = FileSettings.QuoteNode(settings.agt, keywordsInitialized, false);
                if (settings.CopyPage && storedBundle != null)
                {
                    // When a key code is also saved and the bundle was issued for a different key,
                    // the stale bundle is discarded and cleared from the settings, so the key code
                    // path below handles the saved key.
                    if (storedBundle.LicenseKey != settings.currentData)
                    {
                        settings.agt = string.Empty;
                        storedBundle = null;
                    }
                }
            }
            if (storedBundle != null)
            {
                Source = EntitlementSource.Bundle;
                // Identity checks run and a server retry is allowed, because a stored bundle may
                // be outdated or copied from another machine.
                ApplyBundle(storedBundle, storedBundle.LicenseKey, false, true);
            }
            else
            {
                if (settings.CopyPage)
                {
                    Source = EntitlementSource.KeyCode;
                    TextFileStack key = TextFileStack.HideProcess(settings.currentData, false);
                    // The saved user comes from logID, which SaveSettings fills from Username.
                    ApplyKeyCode(key, settings.logID);
                    // Every key that parses is sent to the server with the saved key, user and
                    // email, even if it was just entitled offline; only an unparseable key skips
                    // the request.
                    if (InvalidReason != InvalidReason.InvalidKeyString)
                    {
                        ServerCheckPending = true;
                        manager.ReplaceDisk(settings.currentData, settings.logID, settings.queryHeader);
                    }
                }
                else
                {
                    if (trial != null)
                    {
                        // The trial is refreshed before its values are copied. Its
                        // UnregisterServer flag is what ApplyTrial stores as TrialExpired.
                        trial.HideProcess();
                        ApplyTrial(trial);
                        Source = EntitlementSource.Trial;
                        if (trial.UnregisterServer)
                        {
                            SetInvalid(InvalidReason.TrialExpired, ReferenceService.keywordsInitialized);
                        }
                        else
                        {
                            // A running trial is entitled to Professional.
                            SetEntitled(LicenseStatusMode.Professional);
                        }
                    }
                    else
                    {
                        Source = EntitlementSource.None;
                        // With no bundle, key or trial, the license is valid in Free mode only, so
                        // AllowedModes becomes just Free.
                        SetEntitled(LicenseStatusMode.Free);
                    }
                }
            }
        }

        /// <summary>
        /// Arms the scheduler for the next points where the license must be re-checked. It returns
        /// at once in Free mode. Otherwise it first calls Scheduler.LoadPackage, the same call
        /// Dispose makes, and then adds timers for the current source.
        /// </summary>
        private void StartTimers()
        {
            if (EffectiveMode == LicenseStatusMode.Free)
            {
                return;
            }
            manager.Scheduler.LoadPackage();
            DateTime expirationForTimer;
            if (Source == EntitlementSource.Bundle)
            {
                // A session timer is armed only when the bundle has a non-empty session id and a
                // timeout; its callback renews the session instead of revalidating.
                if (bundle.SessionID != null && bundle.SessionID.Length > 0 && bundle.SessionTimeoutMinutes != null)
                {
                    manager.Scheduler.EnableEditor(DateTime.Now.AddMinutes((double)bundle.SessionTimeoutMinutes), new Action(OnSessionTimerExpired), "Deployment timer");
                }
                // expirationForTimer carries the date of the last timer armed into the later
                // comparisons; it starts at MinValue.
                expirationForTimer = DateTime.MinValue;
                if (bundle.IsSubscription)
                {
                    expirationForTimer = manager.ShowConfig(bundle.SubRenew);
                    manager.Scheduler.EnableEditor(expirationForTimer, new Action(OnRenewalTimerExpired), "Renewal timer");
                }
                // For a non-subscription bundle the running value is still MinValue, so this
                // comparison is false and no stop timer is armed. Example: a subscription renewing
                // at R with an earlier StopDate S arms a renewal timer at R and a stop timer at S,
                // and S is carried forward. The stop date is used as is, not passed through
                // manager.ShowConfig.
                if (bundle.StopDate.HasValue && expirationForTimer > bundle.StopDate)
                {
                    expirationForTimer = bundle.StopDate.Value;
                    manager.Scheduler.EnableEditor(bundle.StopDate.Value, new Action(RevalidateLicense), "Stop timer");
                }
                if (LineLoader.HideDevice(bundle.MaintenanceExpiration, DateTime.UtcNow) && DiskInfo.HideDevice(bundle.MaintenanceExpiration, expirationForTimer))
                {
                    expirationForTimer = manager.ShowConfig(bundle.MaintenanceExpiration);
                    manager.Scheduler.EnableEditor(expirationForTimer, new Action(RevalidateLicense), "Maintenance timer");
                }
                // The expiration timer is also armed when no earlier branch moved the running date
                // off MinValue, as tested by PluginConverter.HideDevice.
                if (DiskInfo.HideDevice(bundle.Expiration, expirationForTimer) || PluginConverter.HideDevice(expirationForTimer, DateTime.MinValue))
                {
                    expirationForTimer = manager.ShowConfig(bundle.Expiration);
                    manager.Scheduler.EnableEditor(expirationForTimer, new Action(RevalidateLicense), "Expiration timer");
                }
            }
            else if (Source == EntitlementSource.KeyCode)
            {
                // The key is parsed again from the formatted LicenseKeyCode, because only the
                // string is kept on the object.
                TextFileStack key = TextFileStack.HideProcess(LicenseKeyCode, false);
                if (key.UnregisterServer.HasValue)
                {
                    // A temporary key with this distribution method gets only its own timer; the
                    // return skips the maintenance timer.
                    if (key.DistMethod == TextFileStack.PackageTable.queryHeader)
                    {
                        DateTime tempExpiration = manager.ShowConfig(key.UnregisterServer.Value);
                        manager.Scheduler.EnableEditor(tempExpiration, new Action(RevalidateLicense), "Temp key timer");
                        return;
                    }
                }
                if (key.LoadPackage.HasValue)
                {
                    DateTime maintenanceExpiration = manager.ShowConfig(key.LoadPackage.Value);
                    manager.Scheduler.EnableEditor(maintenanceExpiration, new Action(RevalidateLicense), "Timed key maintenance timer");
                }
            }
            else
            {
                if (Source == EntitlementSource.Trial)
                {
                    // Fires at the trial's JoinBookmark date, the same value ApplyTrial stores as
                    // TrialExpirationDate.
                    manager.Scheduler.EnableEditor(manager.ExtractEditor.JoinBookmark, new Action(RevalidateLicense), "Trial timer");
                }
            }
        }

        private void OnSessionTimerExpired()
        {
            // Starts the refresh without awaiting it; RefreshSessionAsync catches its own
            // exceptions, so the timer callback returns at once.
            Task refresh = RefreshSessionAsync();
        }

        /// <summary>
        /// Renews or ends the bundle's server session. When renewing, the session timer is armed
        /// again only if the reply carries a parseable timeout. A reply without a timeout, or any
        /// exception, stops the renewal chain.
        /// </summary>
        private async Task RefreshSessionAsync(bool endSession = false)
        {
            if (bundle != null)
            {
                string reply = string.Empty;
                try
                {
                    reply = await manager.DisposeLine(bundle.SessionID, endSession).ConfigureAwait(false);
                    if (endSession)
                    {
                        // When the session is ended, the bundle is told through JoinBookmark after
                        // the server call returns.
                        bundle.JoinBookmark();
                    }
                    if (!endSession)
                    {
                        Dictionary<string, string> values = Utils.ParseByteParams.MakeDict(reply);
                        string status;
                        if (values.TryGetValue("LicenseStatus", out status))
                        {
                            // An expired session is not renewed. Instead a full server request is
                            // sent with the current key, user and email, and no new session timer
                            // is armed.
                            if (string.Equals(status, "SESSION_EXPIRED"))
                            {
                                manager.ReplaceDisk(LicenseKeyCode, Username, Email);
                                return;
                            }
                        }
                        string timeoutText;
                        if (values.TryGetValue("sessiontimeoutminutes", out timeoutText))
                        {
                            float timeout = default(float);
                            // Fractional minutes are accepted: "2.5" arms the next renewal two and
                            // a half minutes from now.
                            if (float.TryParse(timeoutText, out timeout))
                            {
                                manager.Scheduler.EnableEditor(DateTime.Now.AddMinutes((double)timeout), new Action(OnSessionTimerExpired), "Deployment timer");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Shared callback for the expiry timers. The invalid reason of the manager's current
        /// license is captured before the manager validates again, and the new license is applied
        /// only when that reason changed, so a timer that finds nothing new changes nothing.
        /// </summary>
        private void RevalidateLicense()
        {
            InvalidReason previousReason = manager.GetCurrent().InvalidReason;
            ILicense license = manager.ValidateLicense();

            if (previousReason != license.InvalidReason)
            {
                manager.ApplyLicense(license.ID, license.EffectiveMode);
            }
        }

        /// <summary>
        /// Checks a bundle in a fixed order, and most failures return at once. The identity block
        /// is the exception: it runs all four checks before returning. Each SetInvalid overwrites
        /// InvalidReason, so the last failing check decides the reason; with both a machine and a
        /// key mismatch the reason is KeyCodeMismatch.
        /// </summary>
        private void EvaluateBundle(FileSettings settings, string keyCode, bool skipIdentityChecks)
        {
            bundle = settings;
            this.serializedBundle = settings.OriginalSerializedBundle;
            Source = EntitlementSource.Bundle;
            // The bundle's message is set first. SetInvalid only fills MessageForUser when it is
            // empty, so a non-empty bundle message outlives every later failure message.
            MessageForUser = settings.Message;
            if (!settings.ValidSignature)
            {
                SetInvalid(InvalidReason.InvalidSignature, ReferenceService.keywordsInitialized);
                // Only a bad signature and the identity failures below set this flag; overuse,
                // key, stop, subscription, maintenance and edition failures never ask ApplyBundle
                // to retry with the server.
                retryWithServer = true;
                return;
            }
            // Overuse is only judged on a bundle that has just come from the server.
            if (settings.FreshFromServer)
            {
                if (settings.Overuse)
                {
                    SetInvalid(InvalidReason.Overuse, ReferenceService.keywordsInitialized);
                    return;
                }
            }
            if (!settings.KeyOK)
            {
                SetInvalid(InvalidReason.KeyNotOK, ReferenceService.keywordsInitialized);
                return;
            }
            // Callers pass true when a server reply was unusable and they fall back to the local
            // bundle, so machine, version, key and CopyPage mismatches do not block it.
            if (!skipIdentityChecks)
            {
                if (settings.MachineSpecificID != EmulatorSite.ProductInfo.EnableEditor)
                {
                    SetInvalid(InvalidReason.MachineIDMismatch, ReferenceService.keywordsInitialized);
                }
                if (settings.BuildVersion != EmulatorSite.HideDevice.EnableEditor)
                {
                    SetInvalid(InvalidReason.VersionMismatch, ReferenceService.keywordsInitialized);
                }
                if (settings.LicenseKey != keyCode)
                {
                    SetInvalid(InvalidReason.KeyCodeMismatch, ReferenceService.keywordsInitialized);
                }
                if (settings.CopyPage)
                {
                    SetInvalid(InvalidReason.BundleExpired, ReferenceService.keywordsInitialized);
                }
                if (InvalidReason != InvalidReason.None)
                {
                    retryWithServer = true;
                    return;
                }
            }
            if (settings.ExtractEditor)
            {
                SetInvalid(InvalidReason.StopTimeExpired, settings.Message);
                return;
            }
            if (settings.IsSubscription)
            {
                if (settings.HideProcess)
                {
                    SetInvalid(InvalidReason.SubscriptionExpired, settings.Message);
                    return;
                }
            }
            else
            {
                bool maintenanceOk = true;
                // On iOS, maintenance depends only on OrderStub and on DeployConfig for the build
                // date, whatever the versions are.
                if (EmulatorSite.ProductInfo.ProductOS == ProductOS.iOS)
                {
                    maintenanceOk = settings.OrderStub && !settings.DeployConfig(EmulatorSite.HideDevice.BuildDate);
                }
                else
                {
                    // Running an older version than the bundle's: OrderStub alone decides. For the
                    // same version, OrderStub decides directly. Only a newer running version falls
                    // through to the DeployConfig build-date test. Example: app version 5 with
                    // bundle version 6 gives maintenanceOk = OrderStub.
                    if (EmulatorSite.HideDevice.Version < settings.Version)
                    {
                        maintenanceOk = settings.OrderStub;
                    }
                    else
                    {
                        if (EmulatorSite.HideDevice.Version == settings.Version && settings.OrderStub)
                        {
                            maintenanceOk = true;
                        }
                        else
                        {
                            if (EmulatorSite.HideDevice.Version == settings.Version && !settings.OrderStub)
                            {
                                maintenanceOk = false;
                            }
                            else
                            {
                                maintenanceOk = !settings.DeployConfig(EmulatorSite.HideDevice.BuildDate);
                            }
                        }
                    }
                }

                if (!maintenanceOk)
                {
                    SetInvalid(InvalidReason.MaintenanceExpired, settings.Message);
                    return;
                }
            }
            // Only Standard and Professional editions can be entitled; any other value, Free
            // included, is rejected.
            if (settings.Edition != LicenseStatusMode.Standard)
            {
                if (settings.Edition != LicenseStatusMode.Professional)
                {
                    SetInvalid(InvalidReason.EditionNotEntitled, "License is for invalid edition");
                    return;
                }
            }
            SetEntitled(settings.Edition);
        }

        /// <summary>
        /// Static check for a key string that does not touch any instance. It applies the same
        /// parse and product rules as OrderXmlFile and adds the temporary-key expiry test. The
        /// parsed key is handed out even when the result is false.
        /// </summary>
        public static bool ExtractMethod(string keyCode, out TextFileStack key, out string error)
        {
            bool result = true;
            error = string.Empty;
            TextFileStack parsed = TextFileStack.HideProcess(keyCode, false);
            if (!parsed.HideDevice)
            {
                error = "Invalid or corrupt key";
                result = false;
            }
            else
            {
                if ((parsed.Product != TextFileStack.PartitionInfo.currentData) && (parsed.Product != TextFileStack.PartitionInfo.logID))
                {
                    error = "Key is for a different product";
                    result = false;
                }
                else
                {
                    // A temporary key stays accepted for one day after its date. Expiring 12 hours
                    // ago gives TotalDays 0.5, which passes; 36 hours ago gives 1.5, which fails.
                    if (parsed.UnregisterServer.HasValue && (DateTime.UtcNow - parsed.UnregisterServer.Value).TotalDays > 1)
                    {
                        error = "Temp Key invalid because it expired on " + parsed.UnregisterServer.Value.ToString("yyyy-MM-dd");
                        result = false;
                    }
                }
            }
            key = parsed;
            return result;
        }

        /// <summary>
        /// Entitles from a parsed key. AttemptedMode is taken from the product code; for any other
        /// product it keeps its earlier value, and the Free check further down rejects that as
        /// WrongProduct.
        /// </summary>
        private void ApplyKeyCode(TextFileStack key, string user)
        {
            Source = EntitlementSource.KeyCode;
            LicenseKeyCode = key.FormattedKey;
            Username = user;
            if ((key.Product == TextFileStack.PartitionInfo.currentData))
            {
                AttemptedMode = LicenseStatusMode.Standard;
            }
            else
            {
                if ((key.Product == TextFileStack.PartitionInfo.logID))
                {
                    AttemptedMode = LicenseStatusMode.Professional;
                }
            }
            // Checks run in order: parse validity, required server check, maintenance older than
            // this build, expired temporary key, unknown product. The first failure wins, and
            // passing all of them grants the attempted mode.
            if (!key.HideDevice)
            {
                SetInvalid(InvalidReason.InvalidKeyString, key.ExtractEditor);
            }
            else
            {
                if (key.EnableEditor)
                {
                    {
                        // A key flagged this way is never entitled offline; RebuildDockingPane has
                        // text for this reason if no message is given.
                        SetInvalid(InvalidReason.ServerCheckRequired, ReferenceService.keywordsInitialized);
                    }
                }
                else
                {
                    if (key.LoadPackage.HasValue && key.LoadPackage.Value < EmulatorSite.HideDevice.BuildDate)
                    {
                        SetInvalid(InvalidReason.KeyMaintenanceExpired, ReferenceService.keywordsInitialized);
                    }
                    else
                    {
                        if (key.UnregisterServer.HasValue && (DateTime.UtcNow - key.UnregisterServer.Value).TotalDays > 1)
                        {
                            SetInvalid(InvalidReason.TempKeyExpired, ReferenceService.keywordsInitialized);
                        }
                        else
                        {
                            if (AttemptedMode == LicenseStatusMode.Free)
                            {
                                SetInvalid(InvalidReason.WrongProduct, ReferenceService.keywordsInitialized);
                            }
                            else
                            {
                                SetEntitled(AttemptedMode);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs a bundle already applied and throws when there is none; it resends that bundle's
        /// key.
        /// </summary>
        public void RefreshFromServer()
        {
            if (bundle == null)
            {
                throw new Exception("Not Implemented");
            }
            CheckWithServer(bundle);
        }

        /// <summary>
        /// Asks the server about a bundle and reports the outcome as a new IconList, so this
        /// instance is never changed by the reply. The overuse override key is sent only when
        /// continueOveruse is true.
        /// </summary>
        private async void CheckWithServer(FileSettings settings, bool continueOveruse = false)
        {
            string keyCode = settings.LicenseKey;
            IconList result = new IconList(manager);
            Exception error = null;
            FileSettings reply = null;
            try
            {
                reply = await manager.CheckDirectory(keyCode, Username, Email, settings != null ? settings.PrivacyMode : false, continueOveruse ? settings.OveruseOverride : ReferenceService.keywordsInitialized);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // A validly signed reply is evaluated with identity checks and allowServerCheck false,
            // so the reply cannot trigger another server round trip.
            if (reply != null && reply.ValidSignature == true)
            {
                result.ApplyBundle(reply, keyCode, false, false);
            }
            else
            {
                if (settings != null)
                {
                    // When there is no usable reply, the local bundle is evaluated again with
                    // identity checks skipped, so a bundle that failed only machine, version or
                    // key checks can still be entitled.
                    result.ApplyBundle(settings, settings.LicenseKey, true, false);
                }
                else
                {
                    result.SetInvalid(InvalidReason.InvalidSignature, reply.Message);
                }
            }
            if (error != null)
            {
                // A failed request is recorded on the result while the fallback evaluation above
                // still stands.
                result.PrintIcon(error);
            }
            // The result goes to the manager in every case, success or not.
            manager.AddStub(result);
        }

        /// <summary>
        /// Same server check as RefreshFromServer, but it sends the bundle's overuse override key.
        /// </summary>
        public void ContinueOveruse()
        {
            CheckWithServer(bundle, true);
        }

        /// <summary>
        /// Dates go through Utils.ProjectEventArgsStubResolver.QuoteNode, so MinValue defaults are
        /// formatted by that helper.
        /// </summary>
        public override string ToString()
        {
            const string registeredText = "License Key", notRegisteredText = " - * * Not Registered * * ";
            var builder = new System.Text.StringBuilder();
            builder.Append("State:" + (Registered ? registeredText : notRegisteredText));
            builder.Append("\tExpires: " + Utils.ProjectEventArgsStubResolver.QuoteNode(ExpirationDate));
            builder.Append(", " + "License Issued: " + Utils.ProjectEventArgsStubResolver.QuoteNode(IssueDate));
            builder.Append(", " + "Install Date: " + Utils.ProjectEventArgsStubResolver.QuoteNode(InstallDate));
            builder.Append(", " + "Seats: " + LicenseCount);
            builder.Append(" [Renews: " + Utils.ProjectEventArgsStubResolver.QuoteNode(MaintenanceGoodThrough));
            builder.Append(" - " + "License Key" + ": (" + LicenseKeyCode);
            builder.Append(", " + "Licensed to: " + Username);
            builder.Append(" '" + ProgramVersion);
            return builder.ToString();
        }

        #region Helpers
        /// <summary>
        /// The null-conditional makes a license whose AllowedModes was never built report false.
        /// </summary>
        public bool UnregisterServer()
        {
            return AllowedModes?.Contains(EffectiveMode) == true;
        }

        /// <summary>
        /// True when the manager's mode is not Free and differs from the mode this license asked
        /// for.
        /// </summary>
        public bool ConnectOutline()
        {
            return ((manager.LoadPackage != LicenseStatusMode.Free) && AttemptedMode != manager.LoadPackage);
        }

        /// <summary>
        /// Replaces any exception recorded earlier.
        /// </summary>
        public void PrintIcon(Exception exception)
        {
            ExceptionBundle = new ExceptionBundle(exception);
        }

        /// <summary>
        /// Evaluates a bundle and, only when it is not entitled, retry is allowed and
        /// EvaluateBundle asked for a retry, starts a server check. The server result comes back
        /// later as a separate IconList through manager.AddStub.
        /// </summary>
        private void ApplyBundle(FileSettings settings, string keyCode, bool skipIdentityChecks, bool allowServerCheck)
        {
            EvaluateBundle(settings, keyCode, skipIdentityChecks);
            if (!Entitled)
            {
                if (allowServerCheck)
                {
                    if (retryWithServer)
                    {
                        // A signed bundle that failed only identity checks is granted its edition
                        // for now, marked as waiting on the server. An unsigned bundle stays
                        // invalid with just the pending flag set.
                        if (settings.ValidSignature)
                        {
                            SetEntitled(settings.Edition, true);
                        }
                        else
                        {
                            ServerCheckPending = true;
                        }
                        CheckWithServer(settings);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the license invalid and leaves the object unlocked, so callers can keep writing
        /// guarded properties afterwards. The entitled mode drops to Free, and AllowedModes becomes
        /// just Free.
        /// </summary>
        private void SetInvalid(InvalidReason reason, string message = null)
        {
            Unlock();
            EntitledMode = LicenseStatusMode.Free;
            // AttemptedMode records what was wanted: the bundle's edition, or Professional for a
            // trial. For a key code it keeps the value ApplyKeyCode set.
            if (Source == EntitlementSource.Bundle && bundle != null)
            {
                AttemptedMode = bundle.Edition;
            }
            else
            {
                if (Source == EntitlementSource.Trial)
                {
                    AttemptedMode = LicenseStatusMode.Professional;
                }
            }
            AllowedModes = AddStub(EntitledMode);
            InvalidReason = reason;
            if (string.IsNullOrEmpty(message))
            {
                // With no message given, the reason's default text is used; reasons without text
                // leave the message empty.
                message = RebuildDockingPane();
            }
            if (!string.IsNullOrEmpty(message))
            {
                // The first message kept wins; later failures do not replace it.
                if (string.IsNullOrEmpty(MessageForUser))
                {
                    MessageForUser = message;
                }
            }
            // Runs while the object is unlocked, because UpdateDetails writes guarded setters.
            UpdateDetails();

        }

        /// <summary>
        /// Gives text for four reasons only; every other reason yields an empty string, so
        /// SetInvalid adds no message.
        /// </summary>
        public string RebuildDockingPane()
        {
            switch (InvalidReason)
            {
                case InvalidReason.ServerCheckRequired:
                    return "Requesting License Information from Server";
                case InvalidReason.KeyMaintenanceExpired:
                    return "Key code is expired and must be renewed";
                case InvalidReason.TempKeyExpired:
                    return "Key code expired and is no longer valid";
                case InvalidReason.WrongProduct:
                    return ".NER product was not found in key code";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Grants a mode and clears any invalid reason. UpdateDetails runs before LockLicense
        /// because it writes guarded setters such as Username and MaintenanceGoodThrough.
        /// </summary>
        private void SetEntitled(LicenseStatusMode mode, bool pendingServerCheck = false)
        {
            Unlock();
            AttemptedMode = mode;
            EntitledMode = mode;
            AllowedModes = AddStub(EntitledMode);
            InvalidReason = InvalidReason.None;
            ServerCheckPending = pendingServerCheck;
            UpdateDetails();
            LockLicense();
        }

        /// <summary>
        /// Chooses the effective mode from a requested one and leaves the object unlocked;
        /// ShowConfig relocks it. A Free request means "use the attempted mode". Example: entitled
        /// Standard, allowed Standard and Free, and Professional requested gives Standard, and the
        /// reason stays None.
        /// </summary>
        public void ReduceGroup(LicenseStatusMode mode)
        {
            Unlock();
            EffectiveMode = mode;
            if (EffectiveMode == LicenseStatusMode.Free)
            {
                EffectiveMode = AttemptedMode;
            }
            // When the choice is not allowed and cannot drop to Standard, EffectiveMode stays
            // disallowed. An existing reason is kept; otherwise EffectiveModeNotEntitled is set.
            // Example: an invalid Professional key, allowed only Free, and a Free request gives
            // EffectiveMode Professional with the key's reason kept.
            if (!UnregisterServer())
            {
                if (EffectiveMode == LicenseStatusMode.Professional)
                {
                    if (AllowedModes.Contains(LicenseStatusMode.Standard))
                    {
                        EffectiveMode = LicenseStatusMode.Standard;
                        return;
                    }
                }
                if (InvalidReason == InvalidReason.None)
                {
                    InvalidReason = InvalidReason.EffectiveModeNotEntitled;
                }
            }
        }

        /// <summary>
        /// Each mode allows itself and every lower one: Professional gives Professional, Standard
        /// and Free; Standard gives Standard and Free. The default branch adds Free only for Free
        /// itself, so any other value yields an empty list and Entitled is false.
        /// </summary>
        public static List<LicenseStatusMode> AddStub(LicenseStatusMode mode)
        {
            List<LicenseStatusMode> modes = new List<LicenseStatusMode>();
            switch (mode)
            {
                default:
                    if (mode == LicenseStatusMode.Free)
                    {
                        modes.Add(LicenseStatusMode.Free);
                    }
                    break;
                case LicenseStatusMode.Standard:
                    modes.Add(LicenseStatusMode.Standard);
                    modes.Add(LicenseStatusMode.Free);
                    break;
                case LicenseStatusMode.Professional:
                    modes.Add(LicenseStatusMode.Professional);
                    modes.Add(LicenseStatusMode.Standard);
                    modes.Add(LicenseStatusMode.Free);
                    break;
            }


            return modes;
        }
        #endregion

        #region Trial
        /// <summary>
        /// Copies the trial's values into guarded setters, so the object must be unlocked. Both
        /// DaysRunInTrial and TrialRunCount come from the same trial value.
        /// </summary>
        private void ApplyTrial(DomainDesigner trial)
        {
            Source = EntitlementSource.Trial;
            ActiveTrial = !(trial.UnregisterServer);
            TrialExpired = trial.UnregisterServer;
            TrialDaysRemaining = trial.ExtractEditor;
            DaysRunInTrial = trial.LoadPackage;
            TrialExpirationDate = trial.JoinBookmark;
            TrialRunCount = trial.LoadPackage;
            InstallDate = trial.HideDevice;
        }

        #endregion Trial
        #region Server Check Helpers

        /// <summary>
        /// Asks the manager to apply this license, identified by ID, in the given mode.
        /// </summary>
        public void Apply(LicenseStatusMode effectiveMode)
        {
            manager.ApplyLicense(ID, effectiveMode);
        }

        /// <summary>
        /// Finishes applying a mode. The order is: settle the effective mode, persist it, mark
        /// applied, lock. Applied is set before LockLicense because its setter is guarded.
        /// </summary>
        public void ShowConfig(LicenseStatusMode mode)
        {
            ReduceGroup(mode);
            SaveSettings();
            Applied = true;
            LockLicense();
            if (Entitled && EffectiveMode != LicenseStatusMode.Free)
            {
                // Timers run only for an entitled, non-free license; otherwise the scheduler call
                // clears them.
                StartTimers();
            }
            else
            {
                manager.Scheduler.LoadPackage();
            }
        }

        /// <summary>
        /// Settles and persists the mode like ShowConfig, but does not mark applied, lock or touch
        /// timers; ReduceGroup leaves the object unlocked.
        /// </summary>
        public void DisposeLine(LicenseStatusMode mode)
        {
            ReduceGroup(mode);
            SaveSettings();
        }

        /// <summary>
        /// Writes the license back into the manager's settings. currentData, logID and queryHeader
        /// hold the key, user and email, which HideProcess reads on the next start.
        /// </summary>
        private void SaveSettings()
        {
            SolutionFactory settings = manager.HideProcess;
            settings.currentData = LicenseKeyCode;
            settings.logID = Username;
            settings.queryHeader = Email;
            // An unsigned bundle is not saved, so the next HideProcess falls back to the saved key
            // code.
            if ((bundle != null) && bundle.ValidSignature)
            {
                settings.agt = bundle.OriginalSerializedBundle;
            }
            else
            {
                settings.agt = string.Empty;
            }
            settings.agu = EffectiveMode;
        }

        #endregion

        public string[] DebugInfo
        {
            get
            {
                return EnableEditor();
            }
            set
            {
            }
        }

        /// <summary>
        /// Builds debug lines. The reference and id placeholders both get the same
        /// SolutionScope.OrderStub(this) value. The key and bundle parts can be left out, and a
        /// trial line is added only for trial licenses.
        /// </summary>
        public string[] EnableEditor(bool includeBundle = true, bool includeKey = true)
        {
            List<string> lines = new List<string>();
            string format = "Singleton object: (reference: {0}, id: {1})\n" + "Source: {2}\n" + "InvalidReason: {3}\n";
            object[] args = new object[] { SolutionScope.OrderStub(this), SolutionScope.OrderStub(this), Source, InvalidReason };
            var header = string.Format(format, args);

            if (includeKey)
            {
                header = header + string.Format("[LicenseKey: {0}]", LicenseKeyCode);
            }

            lines.Add(header);

            if (Source == EntitlementSource.Trial)
            {
                lines.Add(string.Format(
                    "[TrialExpirationDate: {0}, DaysRunInTrial: {1}, InstallDate: {2}]",
                    Utils.ProjectEventArgsStubResolver.OrderXmlFile(this.TrialExpirationDate),
                    this.DaysRunInTrial,
                    Utils.ProjectEventArgsStubResolver.OrderXmlFile(this.InstallDate)));
            }
            if (includeBundle && bundle != null)
            {
                lines.Add(string.Format(
                    "[PerpetualLicense: {0}]",
                    this.bundle.HideDevice()
                    ));
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Debug output without the key and bundle lines.
        /// </summary>
        public string[] BatchBuildImage()
        {
            return EnableEditor(false, false);
        }

        /// <summary>
        /// Derives the display fields from the source. Subscription status starts as Terminated.
        /// Username falls back to the saved user and then to the machine name, and Email falls back
        /// to the saved email. It is called from SetInvalid and SetEntitled while the object is
        /// unlocked.
        /// </summary>
        private void UpdateDetails()
        {
            DateTime maintenance = default(DateTime);
            // The value filled in here is the maintenance date used unless the bundle or key
            // supplies one below.
            StoreTable.HideDevice(ref maintenance);
            MaintenanceGoodThrough = maintenance;
            SubscriptionStatus = SubscriptionStatus.Terminated;
            if (Source == EntitlementSource.Bundle)
            {
                LicenseKeyCode = bundle.LicenseKey;
                // The user name is read from the bundle by parameter name, not from a dedicated
                // field.
                Username = bundle.UnregisterServer("User1");
                Email = bundle.Email;
                if (!bundle.IsSubscription)
                {
                    maintenance = bundle.MaintenanceExpiration;
                    // Bundle maintenance dates are converted to local time; the key-code date
                    // below is used as is.
                    MaintenanceGoodThrough = maintenance.ToLocalTime();
                }
                else
                {
                    if (bundle.OrderXmlFile)
                    {
                        // When bundle.OrderXmlFile is true, a cancelled or renewal-needed
                        // subscription, or a false manager.UnregisterServer, is shown as
                        // Terminated; anything else is shown as ExpiredNoServer.
                        if (bundle.SubscriptionStatus == SubscriptionStatus.Cancelled || (bundle.SubscriptionStatus == SubscriptionStatus.NeedsRenewal || !manager.UnregisterServer))
                        {
                            SubscriptionStatus = SubscriptionStatus.Terminated;
                        }
                        else
                        {
                            SubscriptionStatus = SubscriptionStatus.ExpiredNoServer;
                        }
                    }
                    else
                    {
                        SubscriptionStatus = bundle.SubscriptionStatus;
                    }
                }
            }
            else
            {
                if (Source == EntitlementSource.KeyCode)
                {
                    TextFileStack key = TextFileStack.HideProcess(LicenseKeyCode, false);
                    if (key.LoadPackage.HasValue)
                    {
                        MaintenanceGoodThrough = key.LoadPackage.Value;
                    }
                }
            }
            if (string.IsNullOrEmpty(Username))
            {
                Username = manager.HideProcess.logID;
                if (string.IsNullOrEmpty(Username))
                {
                    Username = Environment.MachineName;
                }
            }
            if (string.IsNullOrEmpty(Email))
            {
                Email = manager.HideProcess.queryHeader;
            }
        }

        /// <summary>
        /// Only trial-sourced licenses report LimitedTrial; all other sources, None included,
        /// report Full.
        /// </summary>
        public LicenseType LicenseType => Source == EntitlementSource.Trial ? LicenseType.LimitedTrial : LicenseType.Full;

        /// <summary>
        /// Stops the licence timers.
        /// </summary>
        public void Dispose()
        {
            manager.Scheduler.LoadPackage();
        }

        /// <summary>
        /// The mode and feature tests below each delegate to a SolutionScope helper with this
        /// license.
        /// </summary>
        public bool IsFreeMode()
        {
            return SolutionScope.HideDevice(this);
        }

        public bool IsStdMode()
        {
            return SolutionScope.EnableEditor(this);
        }

        public bool IsProMode()
        {
            return SolutionScope.JoinBookmark(this);
        }

        public bool IsCloudConnectEnabled()
        {
            return SolutionScope.UnregisterServer(this);
        }

        public bool IsMaintenanceActive()
        {
            return SolutionScope.LoadPackage(this);
        }

        /// <summary>
        /// Subscription renewal is handled by the same revalidation as the other expiry timers.
        /// </summary>
        private void OnRenewalTimerExpired()
        {
            RevalidateLicense();
        }
    }
}
