/*
 * Keeps the product's license state: it parses license keys locally, confirms them with a server
 * through the services object, holds registered licenses by ID and raises events when a license is
 * applied or resolved remotely. ValidateLicenseKey checks the key locally and, unless the key
 * string is invalid or for the wrong product, starts ValidateRemotely, which calls CheckDirectory
 * to send the request and parse the reply. An entitled local result wins if the server takes over
 * two seconds, and the late reply still reaches CopyPage when it comes from a bundle.
 * CheckDirectory spaces requests by MaxRetryInterval and counts failures in serverErrorCount,
 * which ShowConfig uses to push back the next check.
 */
namespace CoreLib
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Threading.Tasks;
    using Seldevel.Licensing;

    public class ImageProvider : Remoting.RemotableService, ILicenseService
    {
        #region Fields

        /// <summary>
        /// The current license returned by GetCurrent; it starts as a fresh IconList, is replaced
        /// by ApplyLicense and is disposed with this object.
        /// </summary>
        private IconList license;
        private ProjectProvider instances;
        private SolutionFactory settings;
        private Action<Exception> firstChanceException;
        /// <summary>
        /// Failed server requests since the last success; CheckDirectory resets it to 0 on success,
        /// and both UnregisterServer and the back-off in ShowConfig read it.
        /// </summary>
        private int serverErrorCount;
        /// <summary>
        /// Holds the UTC time the latest server request started; CheckDirectory measures the gap
        /// from it to space requests.
        /// </summary>
        private DateTime nextRequestAfterError;
        private AssemblyHelper licenseApplied;
        private AssemblyHelper remoteLicenseApplied;
        private FunctionDictionary windows;

        public VectorProvider Scheduler { get; private set; } = new VectorProvider();
        /// <summary>
        /// Licenses registered by ID through ViewConfig; ApplyLicense, ContinueOveruse,
        /// RefreshFromServer and ApplyLicenseOnRestart throw when the ID is absent.
        /// </summary>
        private Dictionary<string, IconList> licenses = new Dictionary<string, IconList>();
        /// <summary>
        /// Sends server requests for CheckDirectory, DisposeLine and CheckSymbol; SearchStore can
        /// replace it.
        /// </summary>
        private AspectHelper services = new ComponentSite();
        private DomainDesigner optionsWorker = new DomainDesigner();
        /// <summary>
        /// Decides whether ExtractEditor exposes optionsWorker or null; OrderXmlFile returns the
        /// worker either way.
        /// </summary>
        private bool optionsEnabled = true;

        /// <summary>
        /// Minimum spacing between two server requests; CheckDirectory waits out any shorter gap.
        /// </summary>
        public TimeSpan MaxRetryInterval = TimeSpan.FromSeconds(7);

        #endregion

        #region Implementation

        /// <summary>
        /// Scheduler exceptions are forwarded to EnableEditor subscribers, and each entry of
        /// provider.UnregisterServer is fed to the options worker, which is skipped when that
        /// collection is null.
        /// </summary>
        public ImageProvider(ProjectProvider provider, Remoting.IServerTransport wireProtocol = null)
            : base(wireProtocol, StreamEventArgs.HideDevice(43834), true)
        {
            Scheduler.HideDevice += OnSchedulerException;

            instances = provider;
            if (provider.UnregisterServer != null)
            {
                foreach (var si in provider.UnregisterServer)
                {
                    optionsWorker.OrderXmlFile(si);
                }
            }

            license = new IconList(this);
            license.MachineID = EmulatorSite.ProductInfo.EnableEditor;
            // Every raise of LicenseApplied therefore also raises RemoteLicenseApplied through
            // OnLicenseApplied.
            LicenseApplied += OnLicenseApplied;
        }

        /// <summary>
        /// Receives scheduler exceptions and those server failures in ValidateRemotely for which
        /// AspectContext.HideDevice returns null.
        /// </summary>
        public event Action<Exception> EnableEditor
        {
            add { firstChanceException = (Action<Exception>)Delegate.Combine(firstChanceException, value); }
            remove { firstChanceException = (Action<Exception>)Delegate.Remove(firstChanceException, value); }
        }

        /// <summary>
        /// True after any failed server request until the next successful one.
        /// </summary>
        public bool UnregisterServer => serverErrorCount > 0;

        public LicenseStatusMode LoadPackage => license.EffectiveMode;

        public DomainDesigner ExtractEditor => optionsEnabled ? optionsWorker : null;

        public DomainDesigner OrderXmlFile()
        {
            return optionsWorker;
        }

        /// <summary>
        /// Loads settings once from the provider, substituting a new SolutionFactory when
        /// JoinBookmark returns null, and reuses the cached value afterwards.
        /// </summary>
        public SolutionFactory HideProcess => settings ?? (settings = instances.JoinBookmark() ?? new SolutionFactory());

        /// <summary>
        /// Fires whenever a license was verified locally (successfully or not)
        /// </summary>
        public event AssemblyHelper LicenseApplied
        {
            add { licenseApplied = (AssemblyHelper)Delegate.Combine(licenseApplied, value); }
            remove { licenseApplied = (AssemblyHelper)Delegate.Remove(licenseApplied, value); }
        }

        /// <summary>
        /// Fires whenever a license was resolved remotely
        /// </summary>
        public event AssemblyHelper RemoteLicenseApplied
        {
            add { remoteLicenseApplied = (AssemblyHelper)Delegate.Combine(remoteLicenseApplied, value); }
            remove { remoteLicenseApplied = (AssemblyHelper)Delegate.Remove(remoteLicenseApplied, value); }
        }

        public event FunctionDictionary CopyPage
        {
            add { windows = (FunctionDictionary)Delegate.Combine(windows, value); }
            remove { windows = (FunctionDictionary)Delegate.Remove(windows, value); }
        }

        /// <summary>
        /// Unlike HideProcess, this does not substitute a new SolutionFactory when JoinBookmark
        /// returns null.
        /// </summary>
        public LicenseStatusMode OrderStub
        {
            get
            {
                if (settings == null)
                    settings = instances.JoinBookmark();
                return settings.agu;
            }
        }

        /// <summary>
        /// ApplyLicense needs the fresh license's ID to have been registered through ViewConfig, or
        /// it throws.
        /// </summary>
        private void ValidateAndApply()
        {
            var current = this.ValidateLicense();
            this.ApplyLicense(current.ID, current.EffectiveMode);
        }

        public void SearchStore(AspectHelper service)
        {
            services = service;
        }

        public void QuoteNode(bool enabled)
        {
            optionsEnabled = enabled;
        }

        /// <summary>
        /// Sets a static field shared by all IconList instances; CheckDirectory also passes this
        /// value to FileSettings.QuoteNode when parsing replies.
        /// </summary>
        public void ExtractMethod(string value)
        {
            IconList.keywordsInitialized = value;
        }

        public void ReduceFunction(DatabaseSet set)
        {
            optionsWorker.OrderXmlFile(set);
        }

        /// <summary>
        /// Checks whether a licensekey can be verified
        /// </summary>
        /// <param name="licenseKey">The license key to check. The key will be consumed to parse if possible</param>
        /// <param name="parsedKey">The parsed key if return value is true</param>
        /// <param name="error">Null if verification was successful, an error message if not</param>
        /// <returns>true if the key can be verified, false if not</returns>
        public bool CanApplyLicenseKey(string licenseKey, out TextFileStack parsedKey, out string error)
        {
            // Only parses the key through the static IconList method; no license state here
            // changes.
            return IconList.ExtractMethod(licenseKey, out parsedKey, out error);
        }

        public ILicense GetCurrent()
        {
            return license;
        }

        public ILicense UpdateAction()
        {
            return new RemoteLicense(this.license);
        }

        public Task<ILicense> HandlePowerUpUrl(Uri uri)
        {
            // The key and user name come from the URI query; the email is passed as null below.
            NameValueCollection query = MenuItemEventArgs.HideDevice(uri.Query);
            string licenseKey = query[StreamEventArgs.HideDevice(43640)];
            string username = query[StreamEventArgs.HideDevice(43647)];

            // Rejects the URI when the host check returns true or either query value is missing.
            if (ProcessConverter.HideDevice(uri.Host, StreamEventArgs.HideDevice(43656)) || licenseKey == null || username == null)
            {
                throw new ArgumentException(StreamEventArgs.HideDevice(43667));
            }

            return this.ValidateLicenseKey(licenseKey, username, null, ReferenceService.keywordsInitialized);
        }

        /// <summary>
        /// Uses the settings field directly, so settings must already be loaded by HideProcess or
        /// OrderStub before this is called.
        /// </summary>
        public void ConnectOutline(LicenseStatusMode mode)
        {
            settings.agu = mode;
            instances.HideDevice(settings);
        }

        private IconList GetRegisteredLicense(string licenseID)
        {
            IconList license;
            if (!this.licenses.TryGetValue(licenseID, out license))
            {
                // The message is formatted with the missing license ID.
                throw new Exception(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43742), licenseID));
            }

            return license;
        }

        /// <summary>
        /// Continues running the licensed product, even though there has been an license error, e.g. overuse
        /// </summary>
        public void ContinueOveruse(string licenseID)
        {
            GetRegisteredLicense(licenseID).ContinueOveruse();
        }

        /// <summary>
        /// Contacts the server to refresh the current license. So overuse errors can get checked at runtime again
        /// </summary>
        public void RefreshFromServer(string licenseID)
        {
            GetRegisteredLicense(licenseID).RefreshFromServer();
        }

        /// <summary>
        /// Re-applies a license. Thus re-configuring overuse and other error detection
        /// </summary>
        /// <param name="licenseID">The license to re-apply</param>
        public void ApplyLicense(string licenseID, LicenseStatusMode mode)
        {
            IconList license = GetRegisteredLicense(licenseID);

            // NotSetYet falls back to the mode stored in settings, loading them lazily through
            // HideProcess.
            if (mode == LicenseStatusMode.NotSetYet)
                mode = this.HideProcess.agu;

            license.ShowConfig(mode);
            // The applied license becomes the current one before settings are handed back to the
            // provider and LicenseApplied fires.
            this.license = license;
            instances.HideDevice(settings);

            licenseApplied?.Invoke(license);
        }

        /// <summary>
        /// Same lookup as GetRegisteredLicense, but calls DisposeLine instead of ShowConfig and
        /// neither replaces the current license nor raises LicenseApplied.
        /// </summary>
        public void ApplyLicenseOnRestart(string licenseID, LicenseStatusMode mode)
        {
            IconList license;
            if (!licenses.TryGetValue(licenseID, out license))
            {
                throw new Exception(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43742), licenseID));
            }

            license.DisposeLine(mode);
            instances.HideDevice(settings);
        }

        public ILicense ChangeEffectiveMode(LicenseStatusMode mode)
        {
            // Changes the current license in place, without handing settings to the provider or
            // raising any event.
            license.Apply(mode);
            return license;
        }

        /// <summary>
        /// Asynchronously validate the currently applied license, get the currently applied license.
        /// </summary>
        public ILicense ValidateLicense()
        {
            // Builds and returns a new IconList after HideProcess; the current license field is
            // left unchanged.
            IconList l = new IconList(this);
            l.HideProcess();
            return l;
        }

        /// <summary>
        /// Fire-and-forget: the validated license goes to CopyPage subscribers through AddStub, and
        /// any exception is swallowed, so callers never observe a failure.
        /// </summary>
        public async void ReplaceDisk(string licenseKey, string username, string email)
        {
            try
            {
                var l = await ValidateLicenseKey(licenseKey, username, email, ReferenceService.keywordsInitialized).ConfigureAwait(false);
                AddStub(l);
            }
            catch (Exception e)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Asynchronously validate a license key in text-form, acquiring a license
        /// </summary>
        public async Task<ILicense> ValidateLicenseKey(string licenseKey, string username, string email, string overuseOverride)
        {
            // Null becomes an empty string; otherwise the key is trimmed and upper-cased, so "
            // ab-12 " becomes "AB-12".
            licenseKey = licenseKey?.Trim().ToUpper() ?? string.Empty;
            // The server result is awaited below only while returned is still null, so this
            // starting value steers that branch.
            ILicense returned = ServerCollection.keywordsInitialized;

            IconList local = new IconList(this);
            local.OrderXmlFile(licenseKey, username);

            // These two reasons end validation locally without contacting the server.
            if (local.InvalidReason == InvalidReason.InvalidKeyString || local.InvalidReason == InvalidReason.WrongProduct)
            {
                returned = local;
            }
            else
            {
                // Started before the branch below so the request runs alongside the timeout race.
                var remote = ValidateRemotely(licenseKey, username, email, overuseOverride);

                // Only an entitled local result is allowed to race the server against a two second
                // limit.
                if (local.Entitled)
                {
                    // Network access timeout of 2s max, we have the local result already
                    var timeout = TimeSpan.FromSeconds(2);
                    Task windowsTimeout = Task.Delay(timeout);
                    var t = await Task.WhenAny(remote, windowsTimeout).ConfigureAwait(false);
                    // On timeout the pending request keeps running and ReportRemoteResult raises
                    // CopyPage later if it yields a bundle; if the server wins, returned keeps its
                    // starting value and the await below completes at once.
                    if (t == windowsTimeout)
                    {
                        ReportRemoteResult(remote);
                        returned = local;
                    }
                }

                if (returned == null)
                {
                    returned = (await remote.ConfigureAwait(false));
                    // A non-bundle server result only lends its ExceptionBundle to the local
                    // license, which is returned instead; bundle results are returned as they
                    // came.
                    if (returned.Source != EntitlementSource.Bundle)
                    {
                        local.ExceptionBundle = returned.ExceptionBundle;
                        returned = local;
                    }
                }
            }

            return returned;
        }

        /// <summary>
        /// Server failures do not escape: they are recorded on the returned license through
        /// PrintIcon, and a null reply leaves the license as first created.
        /// </summary>
        private async Task<ILicense> ValidateRemotely(string licenseKey, string username, string email, string overuseOverride = null)
        {
            IconList local = new IconList(this);
            local.MachineID = EmulatorSite.ProductInfo.EnableEditor;
            try
            {
                var result = await CheckDirectory(licenseKey, username, email, false, overuseOverride).ConfigureAwait(false);
                if (result != null)
                {
                    local.ExtractEditor(result, licenseKey, username);
                }
            }
            catch (Exception e)
            {
                if (AspectContext.HideDevice(e) == null)
                {
                    firstChanceException?.Invoke(e);
                }
                local.PrintIcon(e);
            }

            return local;
        }

        /// <summary>
        /// Fire-and-forget follow-up for a timed-out request: only bundle results are raised
        /// through AddStub and failures are ignored.
        /// </summary>
        private async void ReportRemoteResult(Task<ILicense> remote)
        {
            try
            {
                var validated = await remote.ConfigureAwait(false);
                if (validated.Source == EntitlementSource.Bundle)
                {
                    AddStub(validated);
                }
            }
            catch (Exception e)
            {
                // NOP
            }
        }

        /// <summary>
        /// Builds the request parameters, waits out the retry spacing, sends them through services
        /// and parses the reply.
        /// </summary>
        public async Task<FileSettings> CheckDirectory(string licenseKey, string username, string email, bool skipProductInfo, string overuseOverride = null)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param[StreamEventArgs.HideDevice(41588)] = username;
            param[StreamEventArgs.HideDevice(109359)] = licenseKey;
            param[StreamEventArgs.HideDevice(109374)] = EmulatorSite.ProductInfo.EnableEditor;
            param[StreamEventArgs.HideDevice(76665)] = EmulatorSite.HideDevice.EnableEditor;
            param[StreamEventArgs.HideDevice(109391)] = BitmapSettings.HideDevice(StreamEventArgs.HideDevice(109398), EmulatorSite.HideDevice.Platform);
            param[StreamEventArgs.HideDevice(42998)] = email;

            if (!string.IsNullOrEmpty(overuseOverride))
            {
                // The override string is used as a parameter name, with a fixed value.
                param[overuseOverride] = StreamEventArgs.HideDevice(42975);
            }

            // skipProductInfo leaves the product description out of the request.
            if (!skipProductInfo)
            {
                param[StreamEventArgs.HideDevice(109423)] = IconOptions.HideDevice(EmulatorSite.ProductInfo.HideDevice, StreamEventArgs.HideDevice(109436), EmulatorSite.ProductInfo.JoinBookmark);
            }

            string response = string.Empty;

            try
            {
                // A gap shorter than MaxRetryInterval since the last request start causes a delay
                // computed from MaxRetryInterval and that gap.
                TimeSpan windowsDuration = ImageSet.HideDevice(DateTime.UtcNow, nextRequestAfterError);
                if (windowsDuration < MaxRetryInterval)
                {
                    await Task.Delay(BookmarkEventArgs.HideDevice(MaxRetryInterval, windowsDuration)).ConfigureAwait(false);
                }

                // Stamped before sending, so a failed request also counts for the spacing of the
                // next one.
                nextRequestAfterError = DateTime.UtcNow;
                response = await services.HideDevice(param).ConfigureAwait(false);
                serverErrorCount = 0;
            }
            catch (Exception e)
            {
                // Each failure raises the back-off used by ShowConfig, then after a 10 ms pause
                // the error is rethrown wrapped in MethodType.
                serverErrorCount++;
                await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
                throw new MethodType(e);
            }

            return FileSettings.QuoteNode(response, IconList.keywordsInitialized, true);
        }

        #endregion

        #region Interface - Debugging

        /// <summary>
        /// Provided for debug purposes only!
        /// </summary>
        public string[] GetDebugInfo(bool incBundleValues = true, bool includeKey = true)
        {
            List<string> infos = new List<string>();
            // The current license is converted through PaneSerializer; its lines are followed by
            // one formatted line from the scheduler.
            IconList license = PaneSerializer.HideDevice(this.GetCurrent());
            infos.AddRange(license.EnableEditor(true, true));
            infos.Add(string.Format(StreamEventArgs.HideDevice(43807), Scheduler.ExtractEditor()));
            return infos.ToArray();
        }

        #endregion

        /// <summary>
        /// Passes the three dates to the options worker unchanged.
        /// </summary>
        public void ReduceGroup(DateTime firstDate, DateTime secondDate, DateTime thirdDate)
        {
            optionsWorker.SearchStore(firstDate, secondDate, thirdDate);
        }

        /// <summary>
        /// Raises CopyPage; ReplaceDisk and ReportRemoteResult both publish results through here.
        /// </summary>
        public void AddStub(ILicense license)
        {
            windows?.Invoke(license);
        }

        public void ViewConfig(IconList license)
        {
            // Dictionary.Add throws on a duplicate or null ID, so each license can be registered
            // once.
            this.licenses.Add(license.ID, license);
        }

        public DateTime ShowConfig(DateTime nextCheck)
        {
            // Back-off grows 10 minutes per failure, capped at 100 failures: 0 failures gives 5
            // minutes, 3 give 35 and 100 or more give 1005.
            var waitMinutes = 5 + Math.Min(serverErrorCount, 100) * 10;
            var retry = DateTime.UtcNow.AddMinutes(waitMinutes);
            // The retry time is returned when DiskInfo.HideDevice holds for the two times;
            // otherwise the caller's nextCheck is kept.
            if (DiskInfo.HideDevice(nextCheck, retry))
            {
                return retry;
            }

            return nextCheck;
        }

        /// <summary>
        /// Forwards to the services object, so the result depends on whatever SearchStore last
        /// installed.
        /// </summary>
        public Task<string> DisposeLine(string input, bool option)
        {
            return services.JoinBookmark(input, option);
        }

        public Task CheckSymbol(string input)
        {
            return services.EnableEditor(input);
        }

        public void BatchBuildImage()
        {
            // Reloads only settings that were already loaded; unloaded settings stay for
            // HideProcess to load lazily, and no null fallback is applied here.
            if (settings != null)
            {
                settings = instances.JoinBookmark();
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Only the current license is disposed; other entries in licenses are left as they
            // are.
            license?.Dispose();
        }

        private void OnSchedulerException(Exception exception)
        {
            // Routes scheduler exceptions to the same subscribers as server failures.
            firstChanceException?.Invoke(exception);
        }

        private void OnLicenseApplied(ILicense license)
        {
            // Chains local applies into RemoteLicenseApplied, so subscribers to that event also
            // see every local apply.
            remoteLicenseApplied?.Invoke(license);
        }
    }
}
