/*
 * Defines the settings model that SettingsBase and the Setting attributes work on. ClientSettings
 * holds general and internet settings plus a list of named client configurations. Each
 * ClientConfiguration owns a SharedConfiguration and a DisplaySettings that points back at it, so
 * display latency thresholds are stored in that shared block. DisplaySettings and GeneralSettings
 * expose Changed events whose handlers are added and removed without locks, and both raise the
 * event after CopyFrom. ServerConfiguration pairs collector engine settings with its own shared
 * block, and the platform subclasses add a few plain properties.
 */
using CoreLib;
using MetaUI;
using Newtonsoft.Json.Linq;
using Remoting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Seldevel.Settings
{
    // ClientSettings contains the shared settings, and the list of all targets. All UIs (i.e.
    // either mac or windows) need a list of all targets.
    public class ClientSettings : SettingsBase
    {
        #region construction/initializer

        /// <summary>
        /// The configuration list starts empty; Initialize adds a default entry if it is still
        /// empty.
        /// </summary>
        public ClientSettings()
        {
            Configurations = new List<ClientConfiguration> { };
            General = new GeneralSettings();
            Internet = new InternetSettings();
        }

        #endregion

        #region Properties

        [Setting]
        public GeneralSettings General { get; set; }

        [Setting]
        public InternetSettings Internet { get; set; }

        [Setting]
        public List<ClientConfiguration> Configurations { get; set; }

        #endregion

        #region Initializer

        /// <summary>
        /// Guarantees at least one configuration, with a fixed name and a fresh GUID as its ID, so
        /// GetDefaultConfiguration returns non-null afterwards unless entries are removed.
        /// </summary>
        public override void Initialize()
        {
            if (Configurations.Count == 0)
            {
                var cc = new ClientConfiguration(new SharedConfiguration())
                {
                    Name = StreamEventArgs.HideDevice(6516),
                    ID = Guid.NewGuid().ToString()
                };
                Configurations.Add(cc);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the first entry, or null when the list is empty, for example before Initialize.
        /// </summary>
        public ClientConfiguration GetDefaultConfiguration()
        {
            return Configurations.FirstOrDefault();
        }

        /// <summary>
        /// Never fails on a bad ID: a null or empty ID gives the first configuration, and an ID
        /// with no match under MemoryAttribute.HideDevice also falls back to the first one.
        /// </summary>
        public ClientConfiguration GetConfiguration(string configID)
        {
            ClientConfiguration defaultConfig;
            if (!string.IsNullOrEmpty(configID))
            {
                defaultConfig = Configurations.FirstOrDefault(c => MemoryAttribute.HideDevice(c.ID, configID));
                if (defaultConfig == null)
                    return GetDefaultConfiguration();  // Couldn't find ID
            }
            else
                defaultConfig = GetDefaultConfiguration();

            return defaultConfig;
        }

        #endregion
    }

    //
    // Generic Workstation (not server) base
    //
    public class WorkStationSettings : ClientSettings
    {
        #region Constructor

        public WorkStationSettings() { }

        #endregion

        #region Properties

        public bool LaunchOnStartup { get; set; }

        public DateTime HideMaintReminderTill { get; set; }

        #endregion
    }

    //
    // Windows, Not Server
    //
    public class WindowsSettings : WorkStationSettings
    {
        #region Constructor

        public WindowsSettings() { }

        #endregion

        #region Properties

        public bool MinimizeToTray { get; set; }

        #endregion

    }

    //
    // Mac, Not Server
    //
    public class MacSettings : WorkStationSettings
    {
        #region Constructor

        public MacSettings() { }

        #endregion

        #region Properties

        public bool DoSomeCoolMacThing { get; set; }

        #endregion
    }


    // This class is just a shell to allow all UIs (i.e. either Mac or Windows) to get displayed. We
    // minimize the serialization/deserialization across processes, e.g. bouncing between the UI and
    // the Daemon
    public class DisplaySettings : SettingsBase
    {
        /// <summary>
        /// Backing delegate for Changed; it is read and replaced only through CompareExchange or by
        /// BroadcastChange.
        /// </summary>
        private DisplaySettingsChangedHandler m_changedHandler;
        public event DisplaySettingsChangedHandler Changed
        {
            // Delegates are immutable, so combining builds a new one; CompareExchange installs it
            // only if the field still holds the value read, otherwise the loop retries, so
            // concurrent subscriptions are never lost.
            add
            {
                DisplaySettingsChangedHandler handlerBeforeChange;
                DisplaySettingsChangedHandler handlerAfterChange;
                do
                {
                    handlerBeforeChange = m_changedHandler;
                    DisplaySettingsChangedHandler handlerValue = handlerBeforeChange + value;
                    handlerAfterChange = Interlocked.CompareExchange(ref m_changedHandler, handlerValue, handlerBeforeChange);
                }
                while (handlerAfterChange != handlerBeforeChange);
            }

            // Same retry pattern as add; removing a handler that was never added leaves the list
            // unchanged.
            remove
            {
                DisplaySettingsChangedHandler handlerBeforeChange;
                DisplaySettingsChangedHandler handlerAfterChange;
                do
                {
                    handlerBeforeChange = m_changedHandler;
                    DisplaySettingsChangedHandler handlerValue = handlerBeforeChange - value;
                    handlerAfterChange = Interlocked.CompareExchange(ref m_changedHandler, handlerValue, handlerBeforeChange);
                }
                while (handlerAfterChange != handlerBeforeChange);
            }
        }

        #region Constructors

        /// <summary>
        /// The configuration passed in is kept as a back-reference; the latency properties read
        /// through it, so a null here makes them throw.
        /// </summary>
        public DisplaySettings(BaseConfiguration BaseSettings)
        {
            this.BaseConfiguration = BaseSettings;
            TargetNames = new List<string>();
        }

        #endregion

        #region Shared settings, accessible via graph display settings

        [MetaSettingIgnore]
        public BaseConfiguration BaseConfiguration { get; set; }

        [Setting(true, Common.ProductOS.NotSpecified, true)]
        public bool DrawLineToShowMinMaxRange { get; set; }

        [Setting(true, Common.ProductOS.NotSpecified, true)]
        public bool ShowJitterGraphs { get; set; }

        [Setting(30, Common.ProductOS.NotSpecified, true)]
        public int JitterGraphHeight { get; set; }

        [Setting(90, Common.ProductOS.NotSpecified, true)]
        public int JitterHideHeight { get; set; }

        [Setting(60, Common.ProductOS.NotSpecified, true)]
        public int ScaleJitterMS { get; set; }

        [Setting(35, Common.ProductOS.NotSpecified, true)]
        public int JitterGraphTargetLine { get; set; }

        [Setting(-2, Common.ProductOS.NotSpecified, true)]
        public int ScaleSampleTimesMS { get; set; }

        [Setting(135, Common.ProductOS.NotSpecified, true)]
        public int TimeGraphHeight { get; set; }

        [Setting(true, Common.ProductOS.NotSpecified, true)]
        public bool ShowLatencyLines { get; set; }

        [Setting(true, Common.ProductOS.NotSpecified, true)]
        public bool ShowLatencyRanges { get; set; }

        /// <summary>
        /// The default is given as TimeSpan text, which parses as ten minutes; FocusPeriod's parses
        /// as one minute.
        /// </summary>
        [Setting(typeof(TimeSpan), "0:00:10:00.0")]
        public TimeSpan GraphPeriod { get; set; }

        [Setting(typeof(TimeSpan), "0:00:01:00.0", CanCopy = false)]
        public TimeSpan FocusPeriod { get; set; }

        [Setting(true, Common.ProductOS.NotSpecified, true)]
        public bool GraphPacketLoss { get; set; }

        [Setting(30, Common.ProductOS.NotSpecified, true)]
        public int LostPacketPc { get; set; }

        /// <summary>
        /// Stored in BaseConfiguration.Shared rather than on this object, so every DisplaySettings
        /// holding the same BaseConfiguration sees a change at once.
        /// </summary>
        [MetaSettingIgnore]
        public int LatencyLevelWarn
        {
            get { return BaseConfiguration.Shared.LatencyLevelWarn; }
            set { BaseConfiguration.Shared.LatencyLevelWarn = value; }
        }

        [MetaSettingIgnore]
        public int LatencyLevelCritical
        {
            get { return BaseConfiguration.Shared.LatencyLevelCritical; }
            set { BaseConfiguration.Shared.LatencyLevelCritical = value; }
        }
        #endregion

        #region Static defaults method

        /// <summary>
        /// Attaches a new standalone BaseConfiguration, so thresholds set on the result do not
        /// reach any client configuration.
        /// </summary>
        public static DisplaySettings GetDefaults()
        {
            DisplaySettings ds = new DisplaySettings(new BaseConfiguration());

            return ds;
        }

        #endregion

        #region Target settings

        public List<string> TargetNames { get; set; }

        #endregion

        #region Broadcast change event

        /// <summary>
        /// The null-conditional operator reads the field once, so a handler removed concurrently
        /// cannot cause a null call.
        /// </summary>
        public void BroadcastChange()
        {
            m_changedHandler?.Invoke(this);
        }

        #endregion

        #region CopyFrom Override

        /// <summary>
        /// The base copies setting values; the BaseConfiguration reference is then shared rather
        /// than copied, and the event fires after every copy.
        /// </summary>
        public override void CopyFrom(SettingsBase copyFrom)
        {
            base.CopyFrom(copyFrom);

            //all target settings get the same BaseConfiguration, so if things are changed for the target,
            //all target settings will change
            DisplaySettings dsFrom = copyFrom as DisplaySettings;
            // A source that is not a DisplaySettings leaves DockingPaneSet.keywordsInitialized in
            // place of a shared configuration.
            this.BaseConfiguration = dsFrom == null ? DockingPaneSet.keywordsInitialized : dsFrom.BaseConfiguration;


            BroadcastChange();
        }

        #endregion
    }

    // Generic base for settings that we have for both platform types and server
    public class GeneralSettings : SettingsBase
    {
        #region Event Handling

        /// <summary>
        /// Backing delegate for Changed, maintained with the same compare-and-swap loops as
        /// DisplaySettings.
        /// </summary>
        private GeneralSettingsChangedHandler m_changedHandler;
        public event GeneralSettingsChangedHandler Changed
        {
            add
            {
                GeneralSettingsChangedHandler handlerBeforeChange;
                GeneralSettingsChangedHandler handlerAfterChange;
                do
                {
                    handlerBeforeChange = m_changedHandler;
                    GeneralSettingsChangedHandler handlerValue = handlerBeforeChange + value;
                    handlerAfterChange = Interlocked.CompareExchange(ref m_changedHandler, handlerValue, handlerBeforeChange);
                }
                while (handlerAfterChange != handlerBeforeChange);
            }

            remove
            {
                GeneralSettingsChangedHandler handlerBeforeChange;
                GeneralSettingsChangedHandler handlerAfterChange;
                do
                {
                    handlerBeforeChange = m_changedHandler;
                    GeneralSettingsChangedHandler handlerValue = handlerBeforeChange - value;
                    handlerAfterChange = Interlocked.CompareExchange(ref m_changedHandler, handlerValue, handlerBeforeChange);
                }
                while (handlerAfterChange != handlerBeforeChange);
            }
        }

        #endregion

        #region Constructors

        public GeneralSettings() { }

        #endregion

        #region Static Defaults Method

        public static GeneralSettings GetDefaults()
        {
            var gs = new GeneralSettings();
            return gs;
        }

        #endregion

        #region Generic stuff that isn't serialized

        public void BroadcastChange()
        {
            // Copying to a local before the null test keeps a concurrent removal from nulling the
            // delegate between the check and the call.
            var changedHandler = m_changedHandler;

            if (changedHandler != null)
                changedHandler(this);
        }

        #endregion

        #region CopyFrom Override

        public override void CopyFrom(SettingsBase copyFrom)
        {
            // Subscribers are notified only after the base has copied every value.
            base.CopyFrom(copyFrom);

            BroadcastChange();
        }

        #endregion

        #region Properties


        [Setting(5, Common.ProductOS.NotSpecified, true)]
        public int ShowWelcomeScreen { get; set; }

        [Setting]
        public bool IconInToolTray { get; set; }

        [Setting]
        public bool LoadLastSessionOnOpen { get; set; }

        [Setting(true, Common.ProductOS.NotSpecified, true)]
        public bool ShowRoundTripTimeRow { get; set; }

        [Setting]
        public bool MinimizeWhenWindowClosed { get; set; }

        [Setting]
        public bool IncludeSettingsNameInTargetDesc { get; set; }

        [Setting]
        public bool AutoShowFinalDestOnDefaultSummary { get; set; }

        [Setting]
        public bool AutoShowTimelineGraphsForTargetsOnSummary { get; set; }

        [Setting(DefaultValue = false)]
        public bool ForceRunAsService { get; set; }

        [Setting(DefaultValue = false)]
        public bool ConnectionTesting { get; set; }

        [Setting(DefaultValue = null)]
        public DateTime HideMaintReminderTill { get; set; }

        /// <summary>
        /// This setting is separate from DisplaySettings.TimeGraphHeight and has its own default.
        /// </summary>
        [Setting(DefaultValue = 70)]
        public int TimeGraphHeight { get; set; }

        #endregion
    }


    // Internet settings (things that configure the computer about internet)
    public class InternetSettings : SettingsBase
    {
        #region Constructors

        public InternetSettings() { }

        #endregion

        #region Properties

        [Setting]
        public string WhoisServerStdLookups { get; set; }

        [Setting]
        public string WhoisServerIPBlockLookups { get; set; }

        [Setting]
        public bool CheckForUpdatesAutomatically { get; set; }

        [Setting]
        public string ProxyServer { get; set; }

        [Setting]
        public int ProxyServerPort { get; set; }

        [Setting]
        public string ProxyUsername { get; set; }

        [Setting]
        public string ProxyPassword { get; set; }

        #endregion
    }

    public class WindowsClientSettings : ClientSettings
    {
        #region Constructors

        public WindowsClientSettings(){    }

        #endregion
    }

    public class WindowsDisplaySettings : DisplaySettings
    {
        #region Constructors

        public WindowsDisplaySettings(BaseConfiguration baseSettings)
            : base(baseSettings) { }

        #endregion
    }

    // Base Class Configurations that both servers and clients have access to in the UI

    // Base Configuration
    [ConstructClass(ConstructType.None)]
    public class BaseConfiguration : SettingsBase, IBaseConfiguration
    {
        #region constructor

        public BaseConfiguration() { }

        #endregion

        #region Properties

        [Setting("Default Settings", Common.ProductOS.NotSpecified, true)]
        public String Name { get; set; }

        [Setting]
        public String ID { get; set; }

        /// <summary>
        /// Protected so that ClientConfiguration and ServerConfiguration can assign it directly in
        /// their constructors.
        /// </summary>
        protected SharedConfiguration _shared;

        /// <summary>
        /// Shared field, note- this has a virtual so it can have xml roots fixed up differently
        /// if serialized over remoting.
        /// </summary>
        public virtual ISharedSettings Shared
        {
            get
            {
                // Created on first read, so the getter never returns null.
                return _shared ?? (_shared = new SharedConfiguration());
            }

            set
            {
                // Only a SharedConfiguration is kept; null or any other ISharedSettings
                // implementation is replaced by a new default instance, and the passed values are
                // dropped.
                _shared = value as SharedConfiguration;
                if (_shared == null) _shared = new SharedConfiguration();
            }
        }

        #endregion
    }

    // Shared Settings

    [ConstructClass(ConstructType.Const)]
    public class SharedConfiguration : SettingsBase, ISharedSettings
    {
        #region Constructor

        public SharedConfiguration() { }

        #endregion

        #region Properties

        [Setting]
        public string Description { get; set; }

        [Setting(100, Common.ProductOS.NotSpecified, true)]
        public int LatencyLevelWarn { get; set; }

        [Setting(200, Common.ProductOS.NotSpecified, true)]
        public int LatencyLevelCritical { get; set; }

        #endregion
    }

    // Client Configurations

    public class ClientConfiguration : BaseConfiguration
    {
        #region Constructors

        public ClientConfiguration() : this(new SharedConfiguration()) { }

        /// <summary>
        /// A null argument is tolerated, because the Shared getter creates a block on demand; the
        /// DisplaySettings is bound to this configuration, so its thresholds land in this shared
        /// block.
        /// </summary>
        public ClientConfiguration(SharedConfiguration shared)
        {
            this._shared = shared;
            DisplaySettings = new DisplaySettings(this);
        }

        #endregion

        #region Properties

        [Setting]
        public DisplaySettings DisplaySettings { get; set; }

        #endregion
    }

    // Server settings

    [ConstructClass(ConstructType.Default)]
    public class ServerConfiguration : BaseConfiguration
    {
        #region constructor

        /// <summary>
        /// Engine and shared settings both start non-null, so callers can read them without checks.
        /// </summary>
        public ServerConfiguration()
        {
            Engine = new Controller.CollectorSettings();
            _shared = new SharedConfiguration();
        }

        #endregion

        #region Properties

        [Setting]
        public Controller.CollectorSettings Engine { get; set; }

        /// <summary>
        /// Carries the Setting attribute for the server type; reading and writing are left to the
        /// base property, including its replacement rule.
        /// </summary>
        [Setting]
        public override ISharedSettings Shared 
        {
            get { return base.Shared; }
            set { base.Shared = value; } // needed for Xml fixup
        }

        #endregion
    }

    /// <summary>
    /// Holds four free-text properties and no behavior.
    /// </summary>
    [ConstructClass(ConstructType.Const)]
    public class MetaStuff : IMetaStuff
    {
        public MetaStuff() {  }

        public string Traits { get; set; }
        public string Reference { get; set; }
        public string Settings { get; set; }
        public string Template { get; set; }
    }
}
