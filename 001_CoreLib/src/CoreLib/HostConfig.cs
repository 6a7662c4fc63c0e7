/*
 * Describes how one statistic of a StreamList row is shown as text and sorted. The abstract
 * ConnectionAttribute holds the display settings, and it is also an IComparer<StreamList> for
 * ordering rows. GroupScope builds text from the stat named first in StatsNeeded and sorts by that
 * text. ImageOptions and ActionOptions instead compare that stat as a nullable int or float.
 * ActionOptions also works out how many decimals fit within the width held in EnableEditor, by
 * measuring sample strings through TextMeasurer and caching the widths. Each concrete class sets
 * captions, width and visibility in its constructor, and several override text and sorting to read
 * packet counts, latency or packet loss straight off the StreamList.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using Newtonsoft.Json;
using Remoting;

namespace CoreLib
{
    /// <summary>
    /// With MemberSerialization.OptIn, Json.NET reads and writes only the members marked
    /// JsonProperty: Name, Visible and EnableEditor. Every other setting comes from the subclass
    /// constructor.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class ConnectionAttribute : IComparer<StreamList>
    {
        private string _Name;
        private string _Type;
        private string _Hint;
        private string _Caption;
        private string _menuCaption;
        private StreamType _textMeasurer;
        /// <summary>
        /// Starts with both the Comments and LogID flags; AssemblyFactory and TextFileToken narrow
        /// it to LogID alone.
        /// </summary>
        private TextFileOptions _GridType = TextFileOptions.Comments | TextFileOptions.LogID;
        private DockingPaneToken _align;
        private bool _canChangeVisible;
        private float _sizeAbility;
        private bool _Visible;
        /// <summary>
        /// Backing value of EnableEditor. It is protected so that ActionOptions.HideDevice can
        /// store the new width before it recalculates decimals.
        /// </summary>
        protected float _DefaultLengthn;
        /// <summary>
        /// Stat names the column reads. The stat-based lookups in GroupScope, ImageOptions and
        /// ActionOptions use only the first entry.
        /// </summary>
        private string[] _statsNeeded;

        public abstract int Compare(StreamList x, StreamList y);

        [JsonProperty] public string Name
        {
            get => this._Name;
            set => this._Name = value;
        }

        public string Type
        {
            get => this._Type;
            set => this._Type = value;
        }

        public string Hint
        {
            get => this._Hint;
            set => this._Hint = value;
        }

        public string Caption
        {
            get => this._Caption;
            set => this._Caption = value;
        }

        public string MenuCaption
        {
            get => this._menuCaption;
            set => this._menuCaption = value;
        }

        public StreamType TextMeasurer
        {
            get => this._textMeasurer;
            set => this._textMeasurer = value;
        }

        public TextFileOptions GridType
        {
            get => this._GridType;
            set => this._GridType = value;
        }

        public DockingPaneToken Align
        {
            get => this._align;
            set => this._align = value;
        }

        public bool CanChangeVisible
        {
            get => this._canChangeVisible;
            set => this._canChangeVisible = value;
        }

        public float SizeAbility
        {
            get => this._sizeAbility;
            set => this._sizeAbility = value;
        }

        [JsonProperty] public bool Visible
        {
            get => this._Visible;
            set => this._Visible = value;
        }

        /// <summary>
        /// Setting goes through the virtual HideDevice, so a subclass can react to a width change;
        /// ActionOptions uses this to flag a changed decimal count.
        /// </summary>
        [JsonProperty] public float EnableEditor
        {
            get => this._DefaultLengthn;
            set => this.HideDevice(value);
        }
        protected virtual void HideDevice(float value) => this._DefaultLengthn = value;

        public string[] StatsNeeded
        {
            get => this._statsNeeded;
            set => this._statsNeeded = value;
        }

        /// <summary>
        /// Text shown for one row. The base returns empty text; subclasses read the StatsNeeded
        /// stat or StreamList properties.
        /// </summary>
        public virtual string JoinBookmark(StreamList host) => "";

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares reference fields with the
        /// original, such as the StatsNeeded array and, once created, the measured-width dictionary
        /// of ActionOptions.
        /// </summary>
        public object UnregisterServer() => this.MemberwiseClone();
    }

    public class GroupScope : ConnectionAttribute
    {
        /// <summary>
        /// Subclass constructors run after this one, so those that want a different alignment
        /// simply overwrite Align.
        /// </summary>
        public GroupScope() => this.Align = DockingPaneToken.keywordsInitialized;

        /// <summary>
        /// Orders rows by an ordinal comparison of their JoinBookmark text, with null treated as
        /// empty. The ordering is case-sensitive and ignores culture: for example "B" (code 66)
        /// sorts before "a" (code 97).
        /// </summary>
        public override int Compare(StreamList x, StreamList y)
        {
            var str1 = this.JoinBookmark(x);
            var str2 = this.JoinBookmark(y);
            if (str1 == null)
                str1 = string.Empty;
            return string.CompareOrdinal(str1, str2 ?? string.Empty);
        }

        public override string JoinBookmark(StreamList host)
        {
            // A null host, or a null or empty StatsNeeded, gives empty text. Otherwise the stat is
            // found by name through StatDefs.ExtractEditor, its value is passed to
            // EmulatorType.HideDevice, and a null result becomes empty text.
            if (host != null && this.StatsNeeded == null == false && this.StatsNeeded.Length != 0)
                return EmulatorType.HideDevice(
                           host.Stats[host.Stats.StatDefs.ExtractEditor(this.StatsNeeded[0])]) ?? string.Empty;
            return "";
        }
    }

    public class ImageOptions : GroupScope
    {
        public ImageOptions() => this.Align = DockingPaneToken.logID;

        /// <summary>
        /// Reads the first StatsNeeded stat of each row as int?, using the
        /// ClientTree.keywordsInitialized definition when a row has no Stats. Under
        /// Nullable.Compare a row without a value sorts before any number, and two such rows
        /// compare equal.
        /// </summary>
        public override int Compare(StreamList x, StreamList y)
        {
            var stats1 = x.Stats;
            var hostStatDef1 = stats1 == null
                ? ClientTree.keywordsInitialized
                : stats1.StatDefs.ExtractEditor(this.StatsNeeded[0]);
            var value1 = x?.Stats?.GetValue<int?>(hostStatDef1, new int?());

            var stats2 = y.Stats;
            var hostStatDef2 = stats2 == null
                ? ClientTree.keywordsInitialized
                : stats2.StatDefs.ExtractEditor(this.StatsNeeded[0]);
            var value2 = y?.Stats?.GetValue<int?>(hostStatDef2, new int?());

            return Nullable.Compare<int>(value1, value2);
        }
    }

    public class ActionOptions : GroupScope
    {
        /// <summary>
        /// Highest decimal count CalculateDecimals tries; PluginType raises it to 3.
        /// </summary>
        public int keywordsInitialized = 2;
        /// <summary>
        /// Lowest decimal count: the search stops once the count falls to this value, 0 by default.
        /// </summary>
        public int currentData;
        /// <summary>
        /// Number of '9' digits in the integer part of every measured sample string.
        /// </summary>
        public int logID = 4;
        /// <summary>
        /// Set when a width change alters the best decimal count; every ExtractEditor call clears
        /// it.
        /// </summary>
        public bool DecimalsChanged;
        /// <summary>
        /// Decimal places ExtractEditor formats with. It is recomputed only when EnableEditor
        /// differs from lastLength.
        /// </summary>
        private int decimalCount = 2;
        /// <summary>
        /// Measured sample widths keyed by decimal count. The dictionary is created on first
        /// measurement, and entries stay for the life of the object.
        /// </summary>
        private Dictionary<int, float> measuredWidths;
        /// <summary>
        /// Width for which decimalCount was last computed; starts at 0.
        /// </summary>
        private float lastLength;

        public ActionOptions() => this.Align = DockingPaneToken.logID;

        /// <summary>
        /// Only when no change is pending does it check the new width. It stores the width first,
        /// so CalculateDecimals measures against it, then sets DecimalsChanged if the result
        /// differs from decimalCount. decimalCount itself is not updated here; ExtractEditor
        /// updates it on its next call.
        /// </summary>
        protected override void HideDevice(float value)
        {
            if (!this.DecimalsChanged)
            {
                var oldLength = this._DefaultLengthn;
                this._DefaultLengthn = value;
                if (oldLength != value && this.decimalCount != this.CalculateDecimals())
                    this.DecimalsChanged = true;
            }

            // Assigned again so the width is stored even when a change was already pending and the
            // check above was skipped.
            this._DefaultLengthn = value;
        }

        /// <summary>
        /// Same lookup as ImageOptions.Compare but reads the stat as float?, so rows without a
        /// value come first.
        /// </summary>
        public override int Compare(StreamList x, StreamList y)
        {
            var stats1 = x.Stats;
            var hostStatDef1 = stats1 == null
                ? ClientTree.keywordsInitialized
                : stats1.StatDefs.ExtractEditor(this.StatsNeeded[0]);
            var value1 = x?.Stats?.GetValue<float?>(hostStatDef1, new float?());

            var stats2 = y.Stats;
            var hostStatDef2 = stats2 == null
                ? ClientTree.keywordsInitialized
                : stats2.StatDefs.ExtractEditor(this.StatsNeeded[0]);
            var value2 = y?.Stats?.GetValue<float?>(hostStatDef2, new float?());

            return Nullable.Compare<float>(value1, value2);
        }

        /// <summary>
        /// Counts down from keywordsInitialized. For each count it builds a sample of logID nines,
        /// and for counts above 0 adds that many nines through IconOptions.HideDevice. It returns
        /// the first count whose measured width fits EnableEditor. With the defaults it tries 2,
        /// then 1; if neither fits, the loop stops at currentData and returns 0 without measuring.
        /// With no TextMeasurer it returns keywordsInitialized unchanged.
        /// </summary>
        private int CalculateDecimals()
        {
            var decimals = this.keywordsInitialized;
            for (; decimals > this.currentData && this.TextMeasurer != null; --decimals)
            {
                if (this.measuredWidths == null)
                    this.measuredWidths = new Dictionary<int, float>();
                float num;
                if (!this.measuredWidths.TryGetValue(decimals, out num))
                {
                    var s = new string('9', this.logID);
                    if (decimals > 0)
                        s = IconOptions.HideDevice(s, StreamEventArgs.HideDevice(717),
                            new string('9', decimals));
                    num = this.TextMeasurer.HideDevice(this, s);
                    this.measuredWidths.Add(decimals, num);
                }

                // Counting down means the largest count that fits wins.
                if (num <= this.EnableEditor)
                    return decimals;
            }

            return decimals;
        }

        /// <summary>
        /// NaN gives empty text. Otherwise the value is formatted with a format string that
        /// ToolbarToken.HideDevice builds from decimalCount.
        /// </summary>
        public string ExtractEditor(float? host)
        {
            if (host.HasValue)
            {
                var num = host.Value;
                if (float.IsNaN(num))
                    return string.Empty;
            }

            // Caching by width means CalculateDecimals runs only after EnableEditor has changed
            // since the last formatted value.
            if (this.lastLength != this.EnableEditor)
            {
                this.lastLength = this.EnableEditor;
                this.decimalCount = this.CalculateDecimals();
            }

            // Once a value has been formatted with the current count, the pending change counts as
            // handled.
            this.DecimalsChanged = false;
            var num1 = host.Value;
            return num1.ToString(ToolbarToken.HideDevice(StreamEventArgs.HideDevice(47534), this.decimalCount));
        }

        public override string JoinBookmark(StreamList host)
        {
            // Only rows whose first StatsNeeded stat has a value are formatted; all others show
            // empty text.
            if (host != null && this.StatsNeeded.Length != 0)
            {
                var stats = host.Stats;
                var hostStatDef = stats == null
                    ? ClientTree.keywordsInitialized
                    : stats.StatDefs.ExtractEditor(this.StatsNeeded[0]);
                var value = host.Stats?.GetValue<float?>(hostStatDef, new float?());
                if (value.HasValue)
                    return this.ExtractEditor(value);
            }

            return "";
        }
    }

    /// <summary>
    /// Shows and sorts by LostPacketCount directly rather than through the StatsNeeded lookup.
    /// </summary>
    public class RegistryProvider : ImageOptions
    {
        public const string keywordsInitialized = "Err";
        public RegistryProvider()
        {
            this.Name = StreamEventArgs.HideDevice(47537);
            this.Caption = StreamEventArgs.HideDevice(47537);
            this.MenuCaption = StreamEventArgs.HideDevice(47544);
            this.Hint = StreamEventArgs.HideDevice(47557);
            this.CanChangeVisible = true;
            this.SizeAbility = 0.0f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(47636)
            };
            this.Visible = false;
            // ImageOptions and GroupScope keep the base HideDevice, so this only stores 45.
            this.EnableEditor = 45f;
        }

        /// <summary>
        /// A count of 3 shows "3"; a count of 0 or below shows empty text.
        /// </summary>
        public override string JoinBookmark(StreamList host)
            => host == null || host.LostPacketCount <= 0 ? "" : host.LostPacketCount.ToString();

        /// <summary>
        /// Null rows sort first. A zero count is still compared as 0, although its text is empty.
        /// </summary>
        public override int Compare(StreamList x, StreamList y)
        {
            var lostPacketCount1 = x?.LostPacketCount;
            var lostPacketCount2 = y?.LostPacketCount;
            return Nullable.Compare<int>(lostPacketCount1, lostPacketCount2);
        }
    }

    /// <summary>
    /// Shows and sorts by TotalPacketCount.
    /// </summary>
    public class BookmarkHelper : ImageOptions
    {
        public const string keywordsInitialized = "Count";
        public BookmarkHelper()
        {
            this.Name = StreamEventArgs.HideDevice(47667);
            this.Caption = StreamEventArgs.HideDevice(47667);
            this.MenuCaption = StreamEventArgs.HideDevice(47667);
            this.Hint = StreamEventArgs.HideDevice(47678);
            this.CanChangeVisible = true;
            this.SizeAbility = 0.0f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(47789)
            };
            this.Visible = true;
            this.EnableEditor = 50f;
        }

        /// <summary>
        /// Text is empty when the row is null, its Host is null, or its Host reports IsEmpty.
        /// </summary>
        public override string JoinBookmark(StreamList host)
        {
            var host1 = host?.Host;
            var flag = host1 == null || host1.IsEmpty();
            if (host == null || flag)
                return "";
            return host.TotalPacketCount.ToString();
        }

        /// <summary>
        /// Sorting uses TotalPacketCount for every row, including rows whose text is empty.
        /// </summary>
        public override int Compare(StreamList x, StreamList y)
        {
            var totalPacketCount1 = x?.TotalPacketCount;
            var totalPacketCount2 = y?.TotalPacketCount;
            return Nullable.Compare<int>(totalPacketCount1, totalPacketCount2);
        }
    }

    /// <summary>
    /// Shows ConfigName as it is. Sorting comes from GroupScope, which compares this text ordinally
    /// and treats null as empty.
    /// </summary>
    public class AssemblyFactory : GroupScope
    {
        public const string keywordsInitialized = "ConfigName";
        public AssemblyFactory()
        {
            this.Name = StreamEventArgs.HideDevice(3349);
            this.Caption = StreamEventArgs.HideDevice(47822);
            this.MenuCaption = StreamEventArgs.HideDevice(47822);
            this.Hint = StreamEventArgs.HideDevice(47837);
            this.CanChangeVisible = true;
            this.SizeAbility = 1.5f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(3349)
            };
            this.Visible = true;
            this.EnableEditor = 120f;
            this.GridType = TextFileOptions.LogID;
        }

        public override string JoinBookmark(StreamList host) => host == null ? string.Empty : host.ConfigName;
    }

    /// <summary>
    /// Shows the row's SentinelName, with a fixed fallback text when it is missing.
    /// </summary>
    public class TextFileToken : GroupScope
    {
        public const string keywordsInitialized = "Agent";
        public const string currentData = "Local Machine";
        public TextFileToken()
        {
            this.Name = StreamEventArgs.HideDevice(47937);
            this.Caption = StreamEventArgs.HideDevice(47937);
            this.MenuCaption = StreamEventArgs.HideDevice(47937);
            this.Hint = StreamEventArgs.HideDevice(47948);
            this.CanChangeVisible = true;
            this.SizeAbility = 1.5f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(48069)
            };
            this.Visible = false;
            this.EnableEditor = 75f;
            this.GridType = TextFileOptions.LogID;
        }

        /// <summary>
        /// Only a null row gives empty text. A null or empty SentinelName shows the fallback text,
        /// which is also what GroupScope sorts by.
        /// </summary>
        public override string JoinBookmark(StreamList host)
        {
            if (host != null)
                return string.IsNullOrEmpty(host.SentinelName) == false
                    ? host.SentinelName
                    : StreamEventArgs.HideDevice(47910);
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses ActionOptions unchanged: the first StatsNeeded stat is read as a float, formatted with
    /// as many decimals as fit, and compared as float?.
    /// </summary>
    public class DeploymentFactory : ActionOptions
    {
        public const string keywordsInitialized = "Average";
        public DeploymentFactory()
        {
            this.Name = StreamEventArgs.HideDevice(1828);
            this.Caption = StreamEventArgs.HideDevice(3826);
            this.MenuCaption = StreamEventArgs.HideDevice(48094);
            this.Hint = StreamEventArgs.HideDevice(48125);
            this.CanChangeVisible = true;
            this.SizeAbility = 0.0f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(1828)
            };
            this.Visible = true;
            // At construction TextMeasurer is still null, so CalculateDecimals returns
            // keywordsInitialized, 2. That equals decimalCount, so DecimalsChanged stays false.
            this.EnableEditor = 45f;
        }
    }

    /// <summary>
    /// Same behaviour as DeploymentFactory; only its texts and stat name differ.
    /// </summary>
    public class FileSite : ActionOptions
    {
        public const string keywordsInitialized = "Minimum";
        public FileSite()
        {
            this.Name = StreamEventArgs.HideDevice(48252);
            this.Caption = StreamEventArgs.HideDevice(3812);
            this.MenuCaption = StreamEventArgs.HideDevice(48267);
            this.Hint = StreamEventArgs.HideDevice(48298);
            this.CanChangeVisible = true;
            this.SizeAbility = 0.0f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(48252)
            };
            this.Visible = true;
            this.EnableEditor = 45f;
        }
    }

    /// <summary>
    /// Same behaviour as FileSite, but hidden by default.
    /// </summary>
    public class DomainDictionary : ActionOptions
    {
        public const string keywordsInitialized = "Maximum";
        public DomainDictionary()
        {
            this.Name = StreamEventArgs.HideDevice(48411);
            this.Caption = StreamEventArgs.HideDevice(3819);
            this.MenuCaption = StreamEventArgs.HideDevice(48426);
            this.Hint = StreamEventArgs.HideDevice(48457);
            this.CanChangeVisible = true;
            this.SizeAbility = 0.0f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(48411)
            };
            this.Visible = false;
            this.EnableEditor = 45f;
        }
    }

    /// <summary>
    /// Text comes from LastLatency rather than the stat lookup, while sorting still uses the
    /// inherited float comparison of StatsNeeded[0].
    /// </summary>
    public class ConnectionScope : ActionOptions
    {
        public const string keywordsInitialized = "Current";
        public ConnectionScope()
        {
            this.Name = StreamEventArgs.HideDevice(1843);
            this.Caption = StreamEventArgs.HideDevice(48570);
            this.MenuCaption = StreamEventArgs.HideDevice(48577);
            this.Hint = StreamEventArgs.HideDevice(48608);
            this.CanChangeVisible = true;
            this.SizeAbility = 0.0f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(48719)
            };
            this.Visible = true;
            this.EnableEditor = 45f;
        }

        /// <summary>
        /// When DialogHelper.JoinBookmark is true for the latency, a fixed text is shown. A
        /// negative latency shows nothing, and any other value is formatted with the fitted
        /// decimals.
        /// </summary>
        public override string JoinBookmark(StreamList host)
        {
            if (host == null)
                return "";
            if (DialogHelper.JoinBookmark(host.LastLatency))
                return StreamEventArgs.HideDevice(5220);
            return host.LastLatency < 0.0 ? "" : this.ExtractEditor(host.LastLatency);
        }
    }

    /// <summary>
    /// A plain ActionOptions column, hidden by default.
    /// </summary>
    public class DockingPaneManager : ActionOptions
    {
        public const string keywordsInitialized = "Jitter";
        public DockingPaneManager()
        {
            this.Name = StreamEventArgs.HideDevice(47432);
            this.Caption = StreamEventArgs.HideDevice(48742);
            this.MenuCaption = StreamEventArgs.HideDevice(47432);
            this.Hint = StreamEventArgs.HideDevice(48751);
            this.CanChangeVisible = true;
            this.SizeAbility = 0.0f;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(47432)
            };
            this.Visible = false;
            this.EnableEditor = 45f;
        }
    }

    public class PluginType : ActionOptions
    {
        public const string keywordsInitialized = "PacketLoss";
        public PluginType()
        {
            this.Name = StreamEventArgs.HideDevice(48834);
            this.Caption = StreamEventArgs.HideDevice(3805);
            this.MenuCaption = StreamEventArgs.HideDevice(48855);
            this.Hint = StreamEventArgs.HideDevice(48878);
            this.CanChangeVisible = true;
            this.SizeAbility = 0.0f;
            // Allows up to three decimal places instead of two. It is set before EnableEditor so
            // that the first decimal calculation already uses it.
            base.keywordsInitialized = 3;
            this.StatsNeeded = new[]
            {
                StreamEventArgs.HideDevice(47636),
                StreamEventArgs.HideDevice(47789)
            };
            this.Visible = true;
            // TextMeasurer is still null, so CalculateDecimals returns 3, which differs from
            // decimalCount 2. The width also changes from 0 to 45, so DecimalsChanged starts as
            // true until ExtractEditor first runs.
            this.EnableEditor = 45f;
        }

        public override string JoinBookmark(StreamList host)
        {
            if (host == null)
                return string.Empty;
            // Shows packet loss only when the row's Stats report a positive LostPacketCount, read
            // through the StatDefs indexer with 0 as the default. A row without Stats counts as 0.
            var num1 = host.Stats?.StatDefs.LostPacketCount[host.Stats, 0] ?? 0;
            int num2 = num1;
            if (num2 <= 0)
                return string.Empty;
            return this.ExtractEditor(host.PacketLoss);
        }

        /// <summary>
        /// Sorts by PacketLoss itself, with null rows first, whether or not any packets were lost.
        /// </summary>
        public override int Compare(StreamList x, StreamList y)
        {
            var nullable = x?.PacketLoss;
            var packetLoss = y?.PacketLoss;
            return Nullable.Compare<float>(nullable, packetLoss);
        }
    }
}
