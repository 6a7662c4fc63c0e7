/*
 * Part of a remotable service class that joins a settings store, a session persistence component,
 * a MagHubService and a PluginInvoker scheduler, and republishes their notifications as its own
 * events. The constructor subscribes private handlers to persistence notifications. It sends
 * exceptions from the scheduler, the persistence component and the ToolboxDictionary into the
 * ConnectOutline event through RebuildDockingPane, and builds the hub with callbacks that reach
 * back into this object. Each event keeps its handler list in a private delegate field, updated by
 * a compare-exchange retry loop so that subscribing and unsubscribing need no lock. ViewConfig
 * must supply the pane-editor factory before the hub invokes it. Collectors are held in two
 * concurrent dictionaries: Collectors, which the ToolboxDictionary reads as a snapshot, and
 * sentinelCollectors, which ShowConfig returns.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using Remoting;
using Seldevel;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace CoreLib
{
    public partial class ToolboxScope : RemotableService, IPingServer, IDisposable
    {
        public const int keywordsInitialized = 1000;

        public const int currentData = 1000;

        public const int logID = 500000;

        /// <summary>
        /// Backing field for DefaultConfigurationID; only this class can change it, through the
        /// property's private setter.
        /// </summary>
        private string defaultConfigurationID;

        /// <summary>
        /// Backing field for DefaultTraceInterval, which also has a private setter.
        /// </summary>
        private TimeSpan defaultTraceInterval;

        /// <summary>
        /// Assigned once in the constructor, which subscribes four handlers to its notifications
        /// before any other constructor step touches it.
        /// </summary>
        private readonly BitmapHelper persistence;

        /// <summary>
        /// Created in the constructor and exposed read-only as DeployConfig; the hub's own
        /// callbacks read this field when they run, not when they are built.
        /// </summary>
        private MagHubService magHub;

        /// <summary>
        /// Created in the constructor with an empty action, and exposed as QuoteNode; its unhandled
        /// exceptions are forwarded to ConnectOutline.
        /// </summary>
        private PluginInvoker packetScheduler;

        private List<BookmarkDictionary> awe;

        private BookmarkDictionary awf;

        private ISquad runningSquad;

        private ISquad sentinelSquad;

        public NodeHelper awi;

        public NodeHelper awj;

        /// <summary>
        /// Copied from EmulatorSite.ProductInfo at construction, so it keeps whatever instance that
        /// property returned at that moment.
        /// </summary>
        private readonly PartitionStack productInfo;

        /// <summary>
        /// Read again on every call by the lambda handed to the ToolboxDictionary, so assigning
        /// EffectiveMode later changes what that object sees.
        /// </summary>
        private Func<LicenseStatusMode> effectiveMode;

        private Func<IconList>? getCurrentLicense;

        private readonly bool awp = true;

        /// <summary>
        /// Created first in the constructor and passed to the ToolboxDictionary, so both objects
        /// share one cancellation source.
        /// </summary>
        private CancellationTokenSource awk;

        /// <summary>
        /// Shared with the ToolboxDictionary in the same way as awk; both hold the same event
        /// instance.
        /// </summary>
        private AutoResetEvent awl;

        /// <summary>
        /// Backing delegate for ExtractMethod; awr through axl below back the remaining events in
        /// declaration order, each changed only through its event's add and remove accessors.
        /// </summary>
        private PcitureFactory? awq;

        private FormOptions? awr;

        private MenuScope? aws;

        private EmulatorSet? awt;

        private AspectSite? awu;

        private PaneEventArgs? awv;

        private Action<Exception>? aww;

        private Action<Exception>? awx;

        private Action<DirectorySet>? awy;

        private IconQueue? awz;

        private StoreLoader? axa;

        private ClientSite? axb;

        private TreeNodeDictionary? axc;

        private LineStream? axd;

        private Context? axe;

        private MethodHelper? axf;

        private ReferenceQueue? axg;

        private BuilderInvoker? axh;

        private PluginQueue? axi;

        private DeploymentDesigner? axj;

        private ConditionSite? axk;

        private DockingPaneContext? axl;

        /// <summary>
        /// Backing field for SettingStorage; it starts as the same instance as axs.
        /// </summary>
        private SettingStorage settingStorage;

        /// <summary>
        /// Replaced with a new empty dictionary by the constructor through the Collectors setter.
        /// </summary>
        private ConcurrentDictionary<string, DirectorySet> collectors;

        /// <summary>
        /// Holds the collectors returned by ShowConfig; it is separate from Collectors (collectors), which
        /// stays unset until assigned.
        /// </summary>
        private readonly ConcurrentDictionary<string, DirectorySet> sentinelCollectors = new ConcurrentDictionary<string, DirectorySet>();

        /// <summary>
        /// Built with its defaults at field initialisation, before the constructor body runs, and
        /// exposed as StatDefs.
        /// </summary>
        private readonly StoreSite statDefs = new StoreSite(initializeDefaults: true);

        /// <summary>
        /// Set to the same settings instance as settingStorage and returned by AddStub; being
        /// readonly, it keeps that instance even if the SettingStorage setter later stores a
        /// different one.
        /// </summary>
        private readonly SettingStorage axs;

        private readonly ToolboxDictionary axt;

        /// <summary>
        /// Pane-editor factory stored by ViewConfig; the hub reaches it through a constructor
        /// lambda, which throws NullReferenceException if the hub calls it before ViewConfig has
        /// run.
        /// </summary>
        private Func<PaneEditor>? axu;

        private Dictionary<string, ProgressInfo> importProgress = new Dictionary<string, ProgressInfo>();

        /// <summary>
        /// The same dictionary instance is handed to the MagHubService, so the hub and this class
        /// see each other's changes to it.
        /// </summary>
        private Dictionary<string, AspectTable> axw = new Dictionary<string, AspectTable>();

        private QueueTree aggregationProgress = new QueueTree();

        private ToolbarList? dnsResolver;

        private LineEventArgs? setExceptionBundleSystemStates;

        private List<DirectorySet> axz = new List<DirectorySet>();

        /// <summary>
        /// Starts signalled, so the first wait on it returns at once and the event resets itself
        /// automatically.
        /// </summary>
        private AutoResetEvent aya = new AutoResetEvent(initialState: true);

        private PluginManager? axy;

        public string? DefaultConfigurationID { get => defaultConfigurationID; private set => defaultConfigurationID = value; }

        public TimeSpan DefaultTraceInterval { get => defaultTraceInterval; private set => defaultTraceInterval = value; }

        public MagHubService DeployConfig => magHub;

        public PluginInvoker QuoteNode => packetScheduler;

        /// <summary>
        /// The add accessor reads the current list, builds a combined list, and stores it only if
        /// the field still holds the list it read; if another thread changed it first,
        /// CompareExchange returns the newer list and the loop retries with that. The remove
        /// accessor works the same way with subtraction; removing a handler that is not present
        /// leaves the list unchanged, and removing the last one leaves null.
        /// </summary>
        public event PcitureFactory ExtractMethod
        {
            add
            {
                PcitureFactory pcitureFactory = awq;
                PcitureFactory pcitureFactory2;
                do
                {
                    pcitureFactory2 = pcitureFactory;
                    PcitureFactory value2 = pcitureFactory2 + value;
                    pcitureFactory = Interlocked.CompareExchange(ref awq, value2, pcitureFactory2);
                }
                while ((object)pcitureFactory != pcitureFactory2);
            }
            remove
            {
                PcitureFactory pcitureFactory = awq;
                PcitureFactory pcitureFactory2;
                do
                {
                    pcitureFactory2 = pcitureFactory;
                    PcitureFactory value2 = pcitureFactory2 - value;
                    pcitureFactory = Interlocked.CompareExchange(ref awq, value2, pcitureFactory2);
                }
                while ((object)pcitureFactory != pcitureFactory2);
            }
        }

        /// <summary>
        /// Backed by awr; raised by HideDevice for completed traces and by EnableEditor for every
        /// call.
        /// </summary>
        public event FormOptions ReduceFunction
        {
            add
            {
                FormOptions formOptions = awr;
                FormOptions formOptions2;
                do
                {
                    formOptions2 = formOptions;
                    FormOptions value2 = formOptions2 + value;
                    formOptions = Interlocked.CompareExchange(ref awr, value2, formOptions2);
                }
                while ((object)formOptions != formOptions2);
            }
            remove
            {
                FormOptions formOptions = awr;
                FormOptions formOptions2;
                do
                {
                    formOptions2 = formOptions;
                    FormOptions value2 = formOptions2 - value;
                    formOptions = Interlocked.CompareExchange(ref awr, value2, formOptions2);
                }
                while ((object)formOptions != formOptions2);
            }
        }

        /// <summary>
        /// Backed by aws and raised by JoinBookmark; same retrying compare-exchange accessors as
        /// ExtractMethod.
        /// </summary>
        public event MenuScope UpdateAction
        {
            add
            {
                MenuScope menuScope = aws;
                MenuScope menuScope2;
                do
                {
                    menuScope2 = menuScope;
                    MenuScope value2 = menuScope2 + value;
                    menuScope = Interlocked.CompareExchange(ref aws, value2, menuScope2);
                }
                while ((object)menuScope != menuScope2);
            }
            remove
            {
                MenuScope menuScope = aws;
                MenuScope menuScope2;
                do
                {
                    menuScope2 = menuScope;
                    MenuScope value2 = menuScope2 - value;
                    menuScope = Interlocked.CompareExchange(ref aws, value2, menuScope2);
                }
                while ((object)menuScope != menuScope2);
            }
        }

        /// <summary>
        /// Backed by awt; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event EmulatorSet CollectionStatusEvent
        {
            add
            {
                EmulatorSet emulatorSet = awt;
                EmulatorSet emulatorSet2;
                do
                {
                    emulatorSet2 = emulatorSet;
                    EmulatorSet value2 = emulatorSet2 + value;
                    emulatorSet = Interlocked.CompareExchange(ref awt, value2, emulatorSet2);
                }
                while ((object)emulatorSet != emulatorSet2);
            }
            remove
            {
                EmulatorSet emulatorSet = awt;
                EmulatorSet emulatorSet2;
                do
                {
                    emulatorSet2 = emulatorSet;
                    EmulatorSet value2 = emulatorSet2 - value;
                    emulatorSet = Interlocked.CompareExchange(ref awt, value2, emulatorSet2);
                }
                while ((object)emulatorSet != emulatorSet2);
            }
        }

        /// <summary>
        /// Backed by awu; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event AspectSite SettingsChangedEvent
        {
            add
            {
                AspectSite aspectSite = awu;
                AspectSite aspectSite2;
                do
                {
                    aspectSite2 = aspectSite;
                    AspectSite value2 = aspectSite2 + value;
                    aspectSite = Interlocked.CompareExchange(ref awu, value2, aspectSite2);
                }
                while ((object)aspectSite != aspectSite2);
            }
            remove
            {
                AspectSite aspectSite = awu;
                AspectSite aspectSite2;
                do
                {
                    aspectSite2 = aspectSite;
                    AspectSite value2 = aspectSite2 - value;
                    aspectSite = Interlocked.CompareExchange(ref awu, value2, aspectSite2);
                }
                while ((object)aspectSite != aspectSite2);
            }
        }

        /// <summary>
        /// Backed by awv. RebuildDockingPane raises it, and it collects exceptions from the
        /// scheduler, the persistence component, the ToolboxDictionary and UseMagHubConfigUrl.
        /// </summary>
        public event PaneEventArgs ConnectOutline
        {
            add
            {
                PaneEventArgs paneEventArgs = awv;
                PaneEventArgs paneEventArgs2;
                do
                {
                    paneEventArgs2 = paneEventArgs;
                    PaneEventArgs value2 = paneEventArgs2 + value;
                    paneEventArgs = Interlocked.CompareExchange(ref awv, value2, paneEventArgs2);
                }
                while ((object)paneEventArgs != paneEventArgs2);
            }
            remove
            {
                PaneEventArgs paneEventArgs = awv;
                PaneEventArgs paneEventArgs2;
                do
                {
                    paneEventArgs2 = paneEventArgs;
                    PaneEventArgs value2 = paneEventArgs2 - value;
                    paneEventArgs = Interlocked.CompareExchange(ref awv, value2, paneEventArgs2);
                }
                while ((object)paneEventArgs != paneEventArgs2);
            }
        }

        /// <summary>
        /// Backed by aww. Its exit test uses the delegate != operator directly rather than a cast
        /// to object; otherwise the loop is the same.
        /// </summary>
        public event Action<Exception>? PrintIcon
        {
            add
            {
                Action<Exception>? action = aww;
                Action<Exception>? action2;
                do
                {
                    action2 = action;
                    Action<Exception> value2 = action2 + value;
                    action = Interlocked.CompareExchange(ref aww, value2, action2);
                }
                while (action != action2);
            }
            remove
            {
                Action<Exception>? action = aww;
                Action<Exception>? action2;
                do
                {
                    action2 = action;
                    Action<Exception> value2 = action2 - value;
                    action = Interlocked.CompareExchange(ref aww, value2, action2);
                }
                while (action != action2);
            }
        }

        /// <summary>
        /// Backed by awx and raised through CheckDirectory, which copies the field to a local
        /// before the null test.
        /// </summary>
        public event Action<Exception>? ReplaceDisk
        {
            add
            {
                Action<Exception>? action = awx;
                Action<Exception>? action2;
                do
                {
                    action2 = action;
                    Action<Exception> value2 = action2 + value;
                    action = Interlocked.CompareExchange(ref awx, value2, action2);
                }
                while (action != action2);
            }
            remove
            {
                Action<Exception>? action = awx;
                Action<Exception>? action2;
                do
                {
                    action2 = action;
                    Action<Exception> value2 = action2 - value;
                    action = Interlocked.CompareExchange(ref awx, value2, action2);
                }
                while (action != action2);
            }
        }

        /// <summary>
        /// Backed by awy, with the same Action-typed loop as PrintIcon.
        /// </summary>
        public event Action<DirectorySet>? NavigateTreeNode
        {
            add
            {
                Action<DirectorySet>? action = awy;
                Action<DirectorySet>? action2;
                do
                {
                    action2 = action;
                    Action<DirectorySet> value2 = action2 + value;
                    action = Interlocked.CompareExchange(ref awy, value2, action2);
                }
                while (action != action2);
            }
            remove
            {
                Action<DirectorySet>? action = awy;
                Action<DirectorySet>? action2;
                do
                {
                    action2 = action;
                    Action<DirectorySet> value2 = action2 - value;
                    action = Interlocked.CompareExchange(ref awy, value2, action2);
                }
                while (action != action2);
            }
        }

        /// <summary>
        /// Backed by awz; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event IconQueue SessionPersistenceUpdated
        {
            add
            {
                IconQueue iconQueue = awz;
                IconQueue iconQueue2;
                do
                {
                    iconQueue2 = iconQueue;
                    IconQueue value2 = iconQueue2 + value;
                    iconQueue = Interlocked.CompareExchange(ref awz, value2, iconQueue2);
                }
                while ((object)iconQueue != iconQueue2);
            }
            remove
            {
                IconQueue iconQueue = awz;
                IconQueue iconQueue2;
                do
                {
                    iconQueue2 = iconQueue;
                    IconQueue value2 = iconQueue2 - value;
                    iconQueue = Interlocked.CompareExchange(ref awz, value2, iconQueue2);
                }
                while ((object)iconQueue != iconQueue2);
            }
        }

        /// <summary>
        /// Backed by axa; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event StoreLoader SquadListUpdated
        {
            add
            {
                StoreLoader storeLoader = axa;
                StoreLoader storeLoader2;
                do
                {
                    storeLoader2 = storeLoader;
                    StoreLoader value2 = storeLoader2 + value;
                    storeLoader = Interlocked.CompareExchange(ref axa, value2, storeLoader2);
                }
                while ((object)storeLoader != storeLoader2);
            }
            remove
            {
                StoreLoader storeLoader = axa;
                StoreLoader storeLoader2;
                do
                {
                    storeLoader2 = storeLoader;
                    StoreLoader value2 = storeLoader2 - value;
                    storeLoader = Interlocked.CompareExchange(ref axa, value2, storeLoader2);
                }
                while ((object)storeLoader != storeLoader2);
            }
        }

        /// <summary>
        /// Backed by axb; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event ClientSite SquadStartedRunning
        {
            add
            {
                ClientSite clientSite = axb;
                ClientSite clientSite2;
                do
                {
                    clientSite2 = clientSite;
                    ClientSite value2 = clientSite2 + value;
                    clientSite = Interlocked.CompareExchange(ref axb, value2, clientSite2);
                }
                while ((object)clientSite != clientSite2);
            }
            remove
            {
                ClientSite clientSite = axb;
                ClientSite clientSite2;
                do
                {
                    clientSite2 = clientSite;
                    ClientSite value2 = clientSite2 - value;
                    clientSite = Interlocked.CompareExchange(ref axb, value2, clientSite2);
                }
                while ((object)clientSite != clientSite2);
            }
        }

        /// <summary>
        /// Backed by axc; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event TreeNodeDictionary SummaryListUpdated
        {
            add
            {
                TreeNodeDictionary treeNodeDictionary = axc;
                TreeNodeDictionary treeNodeDictionary2;
                do
                {
                    treeNodeDictionary2 = treeNodeDictionary;
                    TreeNodeDictionary value2 = treeNodeDictionary2 + value;
                    treeNodeDictionary = Interlocked.CompareExchange(ref axc, value2, treeNodeDictionary2);
                }
                while ((object)treeNodeDictionary != treeNodeDictionary2);
            }
            remove
            {
                TreeNodeDictionary treeNodeDictionary = axc;
                TreeNodeDictionary treeNodeDictionary2;
                do
                {
                    treeNodeDictionary2 = treeNodeDictionary;
                    TreeNodeDictionary value2 = treeNodeDictionary2 - value;
                    treeNodeDictionary = Interlocked.CompareExchange(ref axc, value2, treeNodeDictionary2);
                }
                while ((object)treeNodeDictionary != treeNodeDictionary2);
            }
        }

        /// <summary>
        /// Backed by axd; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event LineStream MagnetoClientChanged
        {
            add
            {
                LineStream lineStream = axd;
                LineStream lineStream2;
                do
                {
                    lineStream2 = lineStream;
                    LineStream value2 = lineStream2 + value;
                    lineStream = Interlocked.CompareExchange(ref axd, value2, lineStream2);
                }
                while ((object)lineStream != lineStream2);
            }
            remove
            {
                LineStream lineStream = axd;
                LineStream lineStream2;
                do
                {
                    lineStream2 = lineStream;
                    LineStream value2 = lineStream2 - value;
                    lineStream = Interlocked.CompareExchange(ref axd, value2, lineStream2);
                }
                while ((object)lineStream != lineStream2);
            }
        }

        /// <summary>
        /// Backed by axe; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event Context MagnetoConnectionChanged
        {
            add
            {
                Context context = axe;
                Context context2;
                do
                {
                    context2 = context;
                    Context value2 = context2 + value;
                    context = Interlocked.CompareExchange(ref axe, value2, context2);
                }
                while ((object)context != context2);
            }
            remove
            {
                Context context = axe;
                Context context2;
                do
                {
                    context2 = context;
                    Context value2 = context2 - value;
                    context = Interlocked.CompareExchange(ref axe, value2, context2);
                }
                while ((object)context != context2);
            }
        }

        /// <summary>
        /// Backed by axf; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event MethodHelper SentinelConnectionChanged
        {
            add
            {
                MethodHelper methodHelper = axf;
                MethodHelper methodHelper2;
                do
                {
                    methodHelper2 = methodHelper;
                    MethodHelper value2 = methodHelper2 + value;
                    methodHelper = Interlocked.CompareExchange(ref axf, value2, methodHelper2);
                }
                while ((object)methodHelper != methodHelper2);
            }
            remove
            {
                MethodHelper methodHelper = axf;
                MethodHelper methodHelper2;
                do
                {
                    methodHelper2 = methodHelper;
                    MethodHelper value2 = methodHelper2 - value;
                    methodHelper = Interlocked.CompareExchange(ref axf, value2, methodHelper2);
                }
                while ((object)methodHelper != methodHelper2);
            }
        }

        /// <summary>
        /// Backed by axg; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event ReferenceQueue MagnetoSentinelOnlineStatusChanged
        {
            add
            {
                ReferenceQueue referenceQueue = axg;
                ReferenceQueue referenceQueue2;
                do
                {
                    referenceQueue2 = referenceQueue;
                    ReferenceQueue value2 = referenceQueue2 + value;
                    referenceQueue = Interlocked.CompareExchange(ref axg, value2, referenceQueue2);
                }
                while ((object)referenceQueue != referenceQueue2);
            }
            remove
            {
                ReferenceQueue referenceQueue = axg;
                ReferenceQueue referenceQueue2;
                do
                {
                    referenceQueue2 = referenceQueue;
                    ReferenceQueue value2 = referenceQueue2 - value;
                    referenceQueue = Interlocked.CompareExchange(ref axg, value2, referenceQueue2);
                }
                while ((object)referenceQueue != referenceQueue2);
            }
        }

        /// <summary>
        /// Backed by axh; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event BuilderInvoker MagnetoClientConnectionChanged
        {
            add
            {
                BuilderInvoker builderInvoker = axh;
                BuilderInvoker builderInvoker2;
                do
                {
                    builderInvoker2 = builderInvoker;
                    BuilderInvoker value2 = builderInvoker2 + value;
                    builderInvoker = Interlocked.CompareExchange(ref axh, value2, builderInvoker2);
                }
                while ((object)builderInvoker != builderInvoker2);
            }
            remove
            {
                BuilderInvoker builderInvoker = axh;
                BuilderInvoker builderInvoker2;
                do
                {
                    builderInvoker2 = builderInvoker;
                    BuilderInvoker value2 = builderInvoker2 - value;
                    builderInvoker = Interlocked.CompareExchange(ref axh, value2, builderInvoker2);
                }
                while ((object)builderInvoker != builderInvoker2);
            }
        }

        /// <summary>
        /// Backed by axi; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event PluginQueue SentinelOfflineNotification
        {
            add
            {
                PluginQueue pluginQueue = axi;
                PluginQueue pluginQueue2;
                do
                {
                    pluginQueue2 = pluginQueue;
                    PluginQueue value2 = pluginQueue2 + value;
                    pluginQueue = Interlocked.CompareExchange(ref axi, value2, pluginQueue2);
                }
                while ((object)pluginQueue != pluginQueue2);
            }
            remove
            {
                PluginQueue pluginQueue = axi;
                PluginQueue pluginQueue2;
                do
                {
                    pluginQueue2 = pluginQueue;
                    PluginQueue value2 = pluginQueue2 - value;
                    pluginQueue = Interlocked.CompareExchange(ref axi, value2, pluginQueue2);
                }
                while ((object)pluginQueue != pluginQueue2);
            }
        }

        /// <summary>
        /// Backed by axj. The constructor subscribes a forwarder to the hub's event of the same
        /// name, which raises this event whenever the hub reports data.
        /// </summary>
        public event DeploymentDesigner SentinelLndDeviceDataReceived
        {
            add
            {
                DeploymentDesigner deploymentDesigner = axj;
                DeploymentDesigner deploymentDesigner2;
                do
                {
                    deploymentDesigner2 = deploymentDesigner;
                    DeploymentDesigner value2 = deploymentDesigner2 + value;
                    deploymentDesigner = Interlocked.CompareExchange(ref axj, value2, deploymentDesigner2);
                }
                while ((object)deploymentDesigner != deploymentDesigner2);
            }
            remove
            {
                DeploymentDesigner deploymentDesigner = axj;
                DeploymentDesigner deploymentDesigner2;
                do
                {
                    deploymentDesigner2 = deploymentDesigner;
                    DeploymentDesigner value2 = deploymentDesigner2 - value;
                    deploymentDesigner = Interlocked.CompareExchange(ref axj, value2, deploymentDesigner2);
                }
                while ((object)deploymentDesigner != deploymentDesigner2);
            }
        }

        /// <summary>
        /// Backed by axk and raised by UseMagHubConfigUrl after the hub clients have been updated.
        /// </summary>
        public event ConditionSite MagHubProtocolConfigured
        {
            add
            {
                ConditionSite conditionSite = axk;
                ConditionSite conditionSite2;
                do
                {
                    conditionSite2 = conditionSite;
                    ConditionSite value2 = conditionSite2 + value;
                    conditionSite = Interlocked.CompareExchange(ref axk, value2, conditionSite2);
                }
                while ((object)conditionSite != conditionSite2);
            }
            remove
            {
                ConditionSite conditionSite = axk;
                ConditionSite conditionSite2;
                do
                {
                    conditionSite2 = conditionSite;
                    ConditionSite value2 = conditionSite2 - value;
                    conditionSite = Interlocked.CompareExchange(ref axk, value2, conditionSite2);
                }
                while ((object)conditionSite != conditionSite2);
            }
        }

        /// <summary>
        /// Backed by axl; same retrying compare-exchange accessors as ExtractMethod.
        /// </summary>
        public event DockingPaneContext MagHubMessageNeedsDisplayed
        {
            add
            {
                DockingPaneContext dockingPaneContext = axl;
                DockingPaneContext dockingPaneContext2;
                do
                {
                    dockingPaneContext2 = dockingPaneContext;
                    DockingPaneContext value2 = dockingPaneContext2 + value;
                    dockingPaneContext = Interlocked.CompareExchange(ref axl, value2, dockingPaneContext2);
                }
                while ((object)dockingPaneContext != dockingPaneContext2);
            }
            remove
            {
                DockingPaneContext dockingPaneContext = axl;
                DockingPaneContext dockingPaneContext2;
                do
                {
                    dockingPaneContext2 = dockingPaneContext;
                    DockingPaneContext value2 = dockingPaneContext2 - value;
                    dockingPaneContext = Interlocked.CompareExchange(ref axl, value2, dockingPaneContext2);
                }
                while ((object)dockingPaneContext != dockingPaneContext2);
            }
        }

        /// <summary>
        /// Its setter is private, so the instance can change only from inside this class;
        /// DisposeLine and UseMagHubConfigUrl read it through this property.
        /// </summary>
        public SettingStorage SettingStorage { get => settingStorage; private set => settingStorage = value; }

        /// <summary>
        /// Public setter; because the ToolboxDictionary reads the backing field through a lambda, a
        /// new value takes effect for it on its next call.
        /// </summary>
        public Func<LicenseStatusMode> EffectiveMode { get => effectiveMode; set => effectiveMode = value; }

        public Func<IconList>? GetCurrentLicense { get => getCurrentLicense; set => getCurrentLicense = value; }

        public ToolbarList? DnsResolver { get => dnsResolver; set => dnsResolver = value; }

        /// <summary>
        /// Optional hook that CreateSupportTicketExceptionBundle calls with each new bundle before
        /// returning it; when null the bundle is returned as built.
        /// </summary>
        public LineEventArgs? SetExceptionBundleSystemStates { get => setExceptionBundleSystemStates; set => setExceptionBundleSystemStates = value; }

        /// <summary>
        /// Starts with no server transport; the cancellation source and the non-signalled reset
        /// event are created here so that later waits block until signalled. The rest follows the
        /// order the engine needs: settings and licence, collectors, scheduler, DNS, persistence,
        /// hub, default configuration, and last the sample-trim worker.
        /// </summary>
        public ToolboxScope(SettingStorage settings, Func<LicenseStatusMode> effectiveMode, Func<IconList>? currentLicense, ToolbarList dnsResolver, BitmapHelper persistence)
            : base((IServerTransport)null, StreamEventArgs.HideDevice(69202), true)
        {
            awk = new CancellationTokenSource();
            awl = new AutoResetEvent(initialState: false);
            // Both fields get the same settings object, so SettingStorage and AddStub return the
            // same instance after construction.
            settingStorage = axs = settings;
            productInfo = EmulatorSite.ProductInfo;
            this.effectiveMode = effectiveMode;
            getCurrentLicense = currentLicense;
            // Must be set before the ToolboxDictionary is built at the end, since that object's
            // lambda reads Collectors.Values on each call.
            Collectors = new ConcurrentDictionary<string, DirectorySet>();
            // The scheduler gets an action that does nothing and a null second argument.
            packetScheduler = new PluginInvoker(() => { }, null);
            // Scheduler failures go through RebuildDockingPane to ConnectOutline subscribers; if
            // there are none, the exception is dropped.
            packetScheduler.UnhandledException += new PaneEventArgs(RebuildDockingPane);
            this.dnsResolver = dnsResolver;
            this.persistence = persistence;
            // Persistence notifications map as follows: JoinBookmark to a new-session update,
            // EnableEditor to a deleted-session update, UnregisterServer to closing the listed
            // collectors, and HideDevice to the ConnectOutline error path.
            this.persistence.JoinBookmark += new Menu(OnNewSessionPersisted);
            this.persistence.EnableEditor += new Menu(OnSessionDeleted);
            this.persistence.UnregisterServer += new OptionsFactory(CloseListedCollectors);
            this.persistence.HideDevice += new Action<Exception>(RebuildDockingPane);
            // The first lambda defers to axu, so ViewConfig must run before the hub uses it. The
            // second uses the dnsResolver parameter, not the field, so later changes to
            // DnsResolver do not reach it; it takes the first resolved address, and First throws
            // InvalidOperationException if none come back. TraceInterval is read as milliseconds,
            // so 250 becomes a quarter second. The sentinel IDs are read from magHub when the
            // lambda runs.
            magHub = new MagHubService(settings, axw, () => axu!(), (m, hubSessionID) => FreeEmulator(m.Target, dnsResolver.JoinBookmark(m.Target, System.Net.Sockets.AddressFamily.Unspecified).First(), null, m.ConfigID, TimeSpan.FromMilliseconds(m.TraceInterval), null, hubSessionID, CollectorMode.Sentinel, null, magHub.SentinelClient.SentinelUniqueID, magHub.SentinelClient.SentinelID, true));
            // The null-conditional call makes a report with no subscribers a no-op, and reading
            // axj at raise time lets handlers added later receive it.
            magHub.SentinelLndDeviceDataReceived += args => axj?.Invoke(args);
            ReapplyConfigurations();
            // Built last so that it receives the cancellation source and reset event created at
            // the top. Each call to its last lambda copies the current collector values into a new
            // array, so it never iterates the live dictionary.
            axt = new ToolboxDictionary(awk, awl, RebuildDockingPane, () => this.effectiveMode(), () => Collectors.Values.ToArray());
        }

        /// <summary>
        /// Raises ConnectOutline; with no subscribers the exception is discarded. Used as the error
        /// sink for the scheduler, persistence, the ToolboxDictionary and the hub setup.
        /// </summary>
        private void RebuildDockingPane(Exception exception)
        {
            this.awv?.Invoke(exception);
        }

        private void CheckDirectory(Exception exception)
        {
            // Copying the field first means a handler removed on another thread between the test
            // and the call cannot turn the call into a null dereference.
            Action<Exception> action = awx;
            if (action != null)
            {
                action(exception);
            }
        }

        /// <summary>
        /// The parameter shares its name with the constant keywordsInitialized, so inside this
        /// method the name means the argument. ExtractMethod is raised for every trace event, and
        /// ReduceFunction only when TraceComplete is true, so a completed trace reaches both events
        /// in that order.
        /// </summary>
        protected virtual void HideDevice(ITraceEventArgs keywordsInitialized)
        {
            if (awq != null)
            {
                awq(keywordsInitialized);
            }
            if (keywordsInitialized.TraceComplete)
            {
                awr?.Invoke(keywordsInitialized);
            }
        }

        /// <summary>
        /// Raises UpdateAction with the next-trace arguments; with no subscribers nothing happens.
        /// </summary>
        protected virtual void JoinBookmark(INextTraceStartedEventArgs keywordsInitialized)
        {
            if (aws != null)
            {
                aws(keywordsInitialized);
            }
        }

        /// <summary>
        /// Unlike HideDevice, this raises ReduceFunction without checking TraceComplete.
        /// </summary>
        protected virtual void EnableEditor(ITraceEventArgs keywordsInitialized)
        {
            if (awr != null)
            {
                awr(keywordsInitialized);
            }
        }

        /// <summary>
        /// Subclasses can read the dictionary but only this class can replace it; the
        /// ToolboxDictionary sees a replacement because its lambda reads the property on every
        /// call.
        /// </summary>
        protected ConcurrentDictionary<string, DirectorySet> Collectors
        {
            get
            {
                return collectors;
            }
            private set
            {
                collectors = value;
            }
        }

        public StoreSite StatDefs => statDefs;

        /// <summary>
        /// Recomputed on every read by joining the product's application data folder with a second
        /// segment from StreamEventArgs.HideDevice.
        /// </summary>
        public string ReduceGroup => Path.Combine(EmulatorSite.ProductInfo.AppDataFolder, StreamEventArgs.HideDevice(67479));

        public SettingStorage AddStub => axs;

        /// <summary>
        /// Stores the factory that the hub's first constructor callback invokes; a later call
        /// replaces the earlier factory.
        /// </summary>
        public void ViewConfig(Func<PaneEditor> keywordsInitialized)
        {
            axu = keywordsInitialized;
        }

        /// <summary>
        /// ConcurrentDictionary.Values returns a snapshot, so the caller gets the collectors
        /// present at the time of the call and sees no later additions or removals; with none it
        /// gets an empty collection.
        /// </summary>
        public ICollection<DirectorySet> ShowConfig()
        {
            return this.sentinelCollectors.Values;
        }

        /// <summary>
        /// The steps run in order: store the URL in settings, force the hub clients to update so
        /// they pick it up, then announce the change with selfConfig copied into the arguments. If
        /// any step throws, the later steps are skipped, no configured event is raised, and the
        /// exception goes to ConnectOutline instead of the caller.
        /// </summary>
        public void UseMagHubConfigUrl(string urlConfig, bool selfConfig)
        {
            try
            {
                SettingStorage.UseMagHubConfigUrl(urlConfig);
                this.magHub.UpdateMagHubClients(forceUpdate: true);
                ConditionSite conditionSite = this.axk;
                if (conditionSite != null)
                {
                    conditionSite(new MaghubProtocolConfiguredArgs
                    {
                        SelfConfiguredMagneto = selfConfig
                    });
                }
            }
            catch (Exception lngDeviceDataRecCount)
            {
                // With no ConnectOutline subscribers the exception is swallowed here and the
                // caller gets no sign of the failure.
                PaneEventArgs? paneEventArgs = this.awv;
                if (paneEventArgs != null)
                {
                    paneEventArgs(lngDeviceDataRecCount);
                }
            }
        }

        /// <summary>
        /// Returns the BetaExpired flag of whichever settings instance SettingStorage holds at the
        /// time of the call.
        /// </summary>
        public bool DisposeLine()
        {
            return SettingStorage.BetaExpired;
        }

        public ExceptionBundle CreateSupportTicketExceptionBundle()
        {
            // Throwing and catching this exception gives it a stack trace for the bundle below.
            EmptySupportException exception = new EmptySupportException();
            try
            {
                throw exception;
            }
            catch
            {
            }
            // The bundle wraps the exception after its stack trace has been filled in by the throw
            // above.
            ExceptionBundle result = new ExceptionBundle(exception);
            // The hook can add to the bundle before it is returned; when it is not set, the bundle
            // goes back without that step.
            if (SetExceptionBundleSystemStates != null)
            {
                SetExceptionBundleSystemStates(result);
            }
            return result;
        }

        private void OnNewSessionPersisted(string sessionID)
        {
            // Forwards to RaiseSessionPersistenceUpdate with the reason set to a newly persisted
            // session; the string is passed through unchanged.
            RaiseSessionPersistenceUpdate(sessionID, SessionPersistenceUpdateType.NewSessionPersisted);
        }

        private void OnSessionDeleted(string sessionID)
        {
            // Same forwarding as OnNewSessionPersisted, but marks the session as deleted.
            RaiseSessionPersistenceUpdate(sessionID, SessionPersistenceUpdateType.SessionDeleted);
        }

        /// <summary>
        /// Handler for the persistence UnregisterServer notification. An empty list does nothing;
        /// each ID is looked up one at a time, so a failing Close stops the loop and leaves later
        /// IDs unclosed.
        /// </summary>
        private void CloseListedCollectors(List<string> collectorIDs)
        {
            foreach (string item in collectorIDs)
            {
                // A null result means no collector matched this ID, and the loop moves to the next
                // one.
                DirectorySet directorySet = ReplaceDockingPane(item);
                if (directorySet == null)
                {
                    continue;
                }
                // allCollectorsClosing is false, so a Magneto collector also tells its Sentinel to
                // close; the returned status is not checked.
                CollectorStatus msgErrLangSaveNotFoundOrUnauthorized = directorySet.Close(allCollectorsClosing: false);
            }
        }
    }
}
