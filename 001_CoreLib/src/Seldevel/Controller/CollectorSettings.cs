using Seldevel.PacketGenerator;
using Seldevel.Settings;
using Seldevel.Common;
using Seldevel.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using MetaUI;
using CoreLib;

namespace Seldevel.Controller
{
    /// <summary>
    /// Settings specific to collecting data for a collector
    /// </summary>
    [MetaSettingOption(MemberInclusion.OptOut)]
    public class CollectorSettings : SettingsBase
    {
        private IPacketGeneratorSettings _packetGenSettings;
        /// <summary>
        /// Starts true so only the first CopyFrom brings across TraceInterval, which is marked
        /// CanCopy=false and so skipped by the base copy.
        /// </summary>
        private Boolean _firstCopy = true;

        /// <summary>
        /// Create a new instance of <seealso cref="CollectorSettings"/> with the specified settings.
        /// </summary>
        /// <param name="pingTypeID">Type of ping used in collecting data</param>
        /// <param name="traceInterval">Amount of time between each trace</param>
        /// <param name="maxHops">Maximum allowed hops for a trace</param>
        /// <param name="maxTraceCount">Maximum number of traces allowed</param>
        /// <param name="timeToRun">Maximum time the collection is allowed to run in a session</param>
        /// <param name="timeout">Maximum time a ping is allowed to run before timing out</param>
        /// <param name="interHopDelay">How long client waits for response packet before sending next hop out</param>
        /// <param name="dataFolder">Data folder where collector will read/write it's database file(s)</param>
        public CollectorSettings(String pingTypeID, TimeSpan traceInterval, Byte maxHops, Int32 maxTraceCount,
            TimeSpan timeToRun, TimeSpan timeout, TimeSpan interHopDelay, String dataFolder, DateTime scheduleDatime, RepeatAt scheduleRepeat)
        {
            // The schedule date and repeat arguments are accepted but never stored here.
            this.PingTypeID = pingTypeID;
            this.TraceInterval = traceInterval;
            this.MaxHops = maxHops;
            this.MaxTraceCount = maxTraceCount;
            this.TimeToRun = timeToRun;
            this.Timeout = timeout;
            this.InterHopDelay = interHopDelay;
            this.DataFolder = dataFolder;
        }

        /// <summary>
        /// Create a new instance of <seealso cref="CollectorSettings"/> with default values.
        /// </summary>
        public CollectorSettings()
        {
        }

        /// <summary>
        /// Type of ping used in collecting data
        /// </summary>
        [Setting]
        public String PingTypeID { get; set; }

        /// <summary>
        /// Size of the time buckets used when aggregating data
        /// </summary>
        [Setting(typeof(TimeSpan), "0:00:05:00.0")]
        public TimeSpan AggregationBucketSize { get; set; }
     
        /// <summary>
        /// How long you should wait before sending the next trace
        /// </summary>
        [Setting(typeof(TimeSpan), "0:00:00:02.5", CanCopy=false)]
        public TimeSpan TraceInterval { get; set; }

        /// <summary>
        /// Maximum allowed hops for a trace
        /// </summary>
        [Setting((Byte)35, ProductOS.NotSpecified, true)]
        public Byte MaxHops { get; set; }

        /// <summary>
        /// Maximum number of traces allowed
        /// </summary>
        [Setting(0, ProductOS.NotSpecified, true)]
        public Int32 MaxTraceCount { get; set; }

        /// <summary>
        /// Maximum time the collection is allowed to run. If 0, never stop collecting data.
        /// </summary>
        [Setting(typeof(TimeSpan), "0:00:00:00.0")]
        public TimeSpan TimeToRun { get; set; }
     
        /// <summary>
        /// Maximum time to wait before timing out a ping
        /// </summary>
        [Setting(typeof(TimeSpan), "0:00:00:03.0")]
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// How long client waits for response packet before sending next hop out
        /// </summary>
        [Setting(typeof(TimeSpan), "0:00:00:00.00")]
        public TimeSpan InterHopDelay { get; set; }

        /// <summary>
        /// Data folder where collector will read/write it's database file(s)
        /// </summary>
        [Setting]
        public String DataFolder { get; set; }

        /// <summary>
        /// Size of each response packet
        /// </summary>
        [Setting(56, ProductOS.NotSpecified, true)]
        public Int32 PacketSize { get; set; }

        /// <summary>
        /// Packet generator settings object for this collector
        /// </summary>
        public IPacketGeneratorSettings PacketGenSettings
        {
            get
            {
                // Instantiate generator settings if they were not already
                if (this._packetGenSettings == null)
                {
                    // Lazily built on first read, so a null stored value is replaced rather than
                    // returned; reading this property can also set PingTypeID.
                    InitPacketGenSettings();
                }
                return this._packetGenSettings;
            }
            set
            {
                // Assigning null makes the next read rebuild the settings from PingTypeID and
                // PacketGenSettingsJSON.
                this._packetGenSettings = value;
            }
        }

        private void InitPacketGenSettings()
        {

            // Create new generator settings
            PacketGenInfo packetGenInfo = null;
            // An empty ping type falls back to the first registered generator and writes its ID
            // back, so later reads and serialization see a concrete type.
            if (String.IsNullOrEmpty(this.PingTypeID))
            {
                packetGenInfo = PluginInvoker.GeneratorInfos[0];
                this.PingTypeID = packetGenInfo.ID;
            }
            else
            {
                // An ID that matches no registered generator yields null here and is handled by
                // the fallback below.
                packetGenInfo = PluginInvoker.GeneratorInfos.FirstOrDefault(i => i.ID == this.PingTypeID);
            }
            if (packetGenInfo == null)
            {
                // Unknown IDs use the first generator but PingTypeID keeps the unknown value, so
                // the stored ID and the settings type can differ.
                packetGenInfo = PluginInvoker.GeneratorInfos.First();
            }
            // The fresh instance supplies both the concrete settings type and the default JSON
            // when none is stored.
            var newPGSettings = packetGenInfo.CreateSettings(packetGenInfo);

            // Convert generic JSON into typed settings
            if (this.PacketGenSettingsJSON == null)
            {
                // Stored JSON wins over defaults; defaults are serialized only when nothing was
                // loaded or copied in.
                this.PacketGenSettingsJSON = newPGSettings.SerializeAsJObject();
            }
            // Deserializing into the generator's concrete type turns the generic JSON into typed
            // settings.
            this._packetGenSettings = (IPacketGeneratorSettings)Deserialize(this.PacketGenSettingsJSON, newPGSettings.GetType());
        }

        /// <summary>
        /// Generic packet generator settings value passed to server
        /// </summary>
        [Setting]
        [MetaSettingIgnore]
        public JObject PacketGenSettingsJSON { get; set; }
      
        /// <summary>
        /// If true, packet size will be ignored and packets will be sent
        /// with the max possible packet size and left unfragmented.
        /// </summary>
        [Setting(true, ProductOS.NotSpecified, true)]
        public Boolean AllowPacketFragmentation { get; set; }

        /// <summary>
        /// Name of the network interface we should be using to ping remote hosts.
        /// If this is null, we just use the installed default.
        /// </summary>
        [Setting]
        public String NetworkInterface { get; set; }

        /// <summary>
        /// Bits that aid in QoS for packets. Not used by all packet types.
        /// </summary>
        [Setting]
        public Byte TosDSCPHeaderByte { get; set; }
     
        /// <summary>
        /// Number of first hop to send decoy packets return time exceeded 
        /// messages from. If -1, do not send decoys.
        /// </summary>
        [Setting(-1, ProductOS.NotSpecified, true)]
        public Int32 StartingHop { get; set; }

        /// <summary>
        /// Use the non-threading packet generation sequence to resolve host NetBIOS info.
        /// </summary>
        [Setting]
        public Boolean UseNonThreadingNameLookups { get; set; }

        /// <summary>
        /// Maximum amount of concurrent ping requests that can be awaiting
        /// response at once
        /// </summary>
        [Setting(100, ProductOS.NotSpecified, true)]
        public Int32 MaxConcurrentRequests { get; set; }

        /// <summary>
        /// Kind of payload carried in the packets
        /// </summary>
        [Setting(AdvancedCargo.Default, ProductOS.NotSpecified, true)]
        public AdvancedCargo AdvCargo { get; set; }
        /// <summary>
        /// Text payload used whenever AdvCargo is anything other than Default.
        /// </summary>
        [Setting]
        public String AdvCargoValue { get; set; }
        [Setting]
        public String AdvCargoFilePath { get; set; }
        /// <summary>
        /// Kept out of the settings UI because it is a method-based derived value, not a stored
        /// setting.
        /// </summary>
        [MetaSettingIgnore]
        public Byte[] GetCargoValue()
        {
            switch(this.AdvCargo)
            {
                case AdvancedCargo.Default: 
                    // An empty array leaves the payload choice to the packet generator.
                    return new byte[] {}; // Defaults in the packet generator
                default:
                    // Every non-Default cargo kind sends AdvCargoValue as UTF-8 bytes;
                    // AdvCargoFilePath is not read here.
                    return System.Text.Encoding.UTF8.GetBytes(this.AdvCargoValue ?? String.Empty);
            }
        }

        /// <summary>
        /// Configuration ID this belongs to
        /// </summary>
        public String ConfigurationID { get; set; }

        /// <summary>
        /// Gets text summary of settings
        /// </summary>
        /// <returns></returns>
        public String[] ToText()
        {
            // One line per setting in a fixed order; packet, payload and interface settings are
            // left out of the summary.
            List<String> summary = new List<String>();
            summary.Add(String.Format(Strings.Instance.GetStr(2444), this.PingTypeID));
            summary.Add(String.Format(Strings.Instance.GetStr(2447), this.TraceInterval.TotalMilliseconds.ToString(Strings.Instance.GetStr(2446))));
            summary.Add(String.Format(Strings.Instance.GetStr(2449), this.MaxHops));
            summary.Add(String.Format(Strings.Instance.GetStr(2452), this.MaxTraceCount.ToString(Strings.Instance.GetStr(2446))));
            summary.Add(String.Format(Strings.Instance.GetStr(2455), this.TimeToRun));
            summary.Add(String.Format(Strings.Instance.GetStr(2458), this.Timeout.TotalMilliseconds.ToString(Strings.Instance.GetStr(2446))));
            // This label is a literal and is not taken from the localized string table like the
            // other lines.
            summary.Add(String.Format("Inter-hop delay: {0} ms", this.InterHopDelay.TotalMilliseconds.ToString(Strings.Instance.GetStr(2446))));
            summary.Add(String.Format(Strings.Instance.GetStr(2461), this.DataFolder));
            return summary.ToArray();
        }

        /// <summary>
        /// Pushes any typed generator settings back into the JSON property so the serialized form
        /// reflects edits made through PacketGenSettings.
        /// </summary>
        public override void OnSerializing()
        {
            if (this._packetGenSettings != null)
            {
                // When the typed settings were never built, the existing JSON is saved unchanged.
                this.PacketGenSettingsJSON = this._packetGenSettings.SerializeAsJObject();
            }
        }

        /// <summary>
        /// Generator settings are copied as JSON, never by reference, and the typed object is
        /// rebuilt lazily from that JSON.
        /// </summary>
        public override void CopyFrom(SettingsBase copyFrom)
        {
            // Never copy the packet gen settings
            var cSettings = (CollectorSettings)copyFrom;
            // Dropping the cached typed object makes the next PacketGenSettings read use the JSON
            // set below.
            this._packetGenSettings = null;
            if (cSettings._packetGenSettings == null && cSettings.PacketGenSettingsJSON != null)
            {
                // Round-tripping through JObject.FromObject produces a separate JObject, so later
                // edits to either side do not affect the other.
                this.PacketGenSettingsJSON = JObject.FromObject(cSettings.PacketGenSettingsJSON);
            }
            else if (cSettings.PacketGenSettings != null)
            {
                // Reading PacketGenSettings on the source may build its defaults and change its
                // PingTypeID.
                this.PacketGenSettingsJSON = cSettings.PacketGenSettings.SerializeAsJObject();
            }
            else
            {
                // An empty object stops InitPacketGenSettings from replacing it with defaults, so
                // the deserialized settings start from the type's own field values.
                this.PacketGenSettingsJSON = new JObject();
            }
            var packetGenSettingsJSON = this.PacketGenSettingsJSON;
            base.CopyFrom(copyFrom);
            // The base copy takes the source's JSON by reference; the copy made above is put back.
            this.PacketGenSettingsJSON = packetGenSettingsJSON;
            // Handle special case
            if (this._firstCopy)
            {
                // Applied after the base copy so the one-off copy of TraceInterval is not undone.
                this.TraceInterval = cSettings.TraceInterval;
                this._firstCopy = false;
            }
        }
    }
}
