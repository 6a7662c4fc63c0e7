using Newtonsoft.Json;
using System;

namespace MetaUI
{
	/// <summary>
	/// The editable settings tree: a root MetaSetting whose nodes all point back at this tree.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class MetaSettings
	{
		private MetaSetting _root = new MetaSetting();

		public MetaSettings() { }

		public MetaSettings(object data)
		{
			Load(data);
		}

		[JsonProperty("Root")]
		public MetaSetting Root
		{
			get { return _root; }
			set { _root = value; Init(); }
		}

		public event SettingChangedHandler SettingChanged;

		public MetaSetting this[string path] => GetSetting(path);

		public MetaSetting GetSetting(string path) => Root.GetSetting(path);

		public void Load(object data)
		{
			Root.Load(data.GetType(), data);
			Init();
		}

		public void Save(object target) => Root.Save(target);

		public void Init() => Root?.Init(this);

		public void FireSettingChanged(MetaSetting setting) => SettingChanged?.Invoke(setting);

		public string Serialize(bool indented) => JsonConvert.SerializeObject(this, indented ? Formatting.Indented : Formatting.None);

		public static MetaSettings Deserialize(string json)
		{
			var tree = JsonConvert.DeserializeObject<MetaSettings>(json);
			tree.Init();
			return tree;
		}
	}

	public partial class MetaSetting
	{
		/// <summary>
		/// Lists are written and read element by element.
		/// </summary>
		internal static bool IsList(Type type, object value) => value is System.Collections.IList;

		/// <summary>
		/// Deep copy of this node's names, types, values and children into target, without
		/// backing objects. Both callers pass false for the flag, whose meaning the tree does not show.
		/// </summary>
		public MetaSetting Copy(MetaSetting target, bool flag)
		{
			JsonConvert.PopulateObject(JsonConvert.SerializeObject(this), target);
			target.Init(Tree);
			return target;
		}
	}
}
