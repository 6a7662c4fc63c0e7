/*
 * Describes a grid column built from a JSON definition: text fields, alignment and sort position
 * come from the object, with fallbacks, and a non-empty Plugin value creates a ServerSet loaded
 * with that value. Display text and ordering read the host's Stats entry found through StatDefs by
 * the column's Name.
 */
using System;
using Newtonsoft.Json.Linq;
using MetaUI;
using Seldevel.Model;
using Seldevel.Settings;

namespace CoreLib
{
    public class StubLoader : ConnectionAttribute
    {
        private JObject settings;
        private readonly ServerSet engine;
        private string statDefName;
        private readonly bool hasPlugin;

        public StubLoader(JObject json)
        {
            Settings = json;
            Name = json.Value<string>("StatDefName");
            Caption = json.Value<string>("Caption");
            MenuCaption = json.Value<string>("MenuCaption");
            Hint = json.Value<string>("Hint");
            CanChangeVisible = true;
            SizeAbility = 1.5f;
            Visible = false;
            DockingPaneToken align;
            // A missing or unknown Align value falls back to logID.
            if (Enum.TryParse(json.Value<string>("Align"), out align))
                Align = align;
            else
                Align = DockingPaneToken.logID;
            // hasPlugin decides below whether the constructor creates the engine.
            this.hasPlugin = !string.IsNullOrEmpty(json.Value<string>("Plugin"));
            float result;
            // A missing or unparsable SortingPosition gives 50; parsing uses the current culture.
            EnableEditor = float.TryParse(json.Value<string>("SortingPosition"), out result)
                ? result
                : 50f;
            if (this.hasPlugin)
            {
                this.engine = new ServerSet(null, null, false);
                this.engine.CopyPage(Settings.Value<string>("Plugin"));
            }
        }

        [Setting]
        public JObject Settings
        {
            get => this.settings;
            set => this.settings = value;
        }

        [MetaSettingIgnore]
        public ServerSet Engine => this.engine;

        [MetaSettingIgnore]
        public string StatDefName
        {
            get => this.statDefName;
            set => this.statDefName = value;
        }

        /// <summary>
        /// Hosts without Stats, and null stat values, display as an empty string.
        /// </summary>
        public override string JoinBookmark(StreamList host) => host?.Stats != null ? host.Stats[host.Stats.StatDefs[this.Name]]?.ToString() ?? "" : "";

        public override int Compare(StreamList x, StreamList y)
        {
            // Nulls sort first; long and double values compare as doubles, so 3 against 2.5 gives
            // 1; strings use culture-aware string.Compare; any other type throws.
            var left = x?.Stats?[x.Stats?.StatDefs?[this.Name]];
            var right = y?.Stats?[y.Stats?.StatDefs?[this.Name]];
            if (left == null && right == null)
                return 0;
            if (left == null)
                return -1;
            if (right == null)
                return 1;
            if (left is long || left is double)
                return Nullable.Compare<double>(Convert.ToDouble(left), Convert.ToDouble(right));
            var leftText = left as string;
            if (leftText != null)
                return string.Compare(leftText, right as string);
            throw new Exception(string.Format("No way to compare values of type {0}", left.GetType()));
        }
    }
}
