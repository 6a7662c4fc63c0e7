using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace MetaUI
{
	/// <summary>
	/// The layout of a settings screen: a tree of traits that name the settings they show, plus
	/// the scripts that go with it.
	/// </summary>
	public class TraitTree
	{
		public Trait Root { get; set; } = new Trait();

		public List<string> Javascripts { get; set; } = new List<string>();

		[JsonIgnore]
		public MetaSettings Settings { get; set; }

		public string Serialize() => JsonConvert.SerializeObject(this, Formatting.None);

		/// <summary>
		/// Adds the incoming root's traits under target (the root when null): a trait whose name is
		/// already there is merged into it level by level, or replaces it when overwrite is set.
		/// </summary>
		public void MergeTraits(TraitTree incoming, Trait target, bool overwrite)
		{
			(target ?? Root).Merge(incoming.Root, overwrite);
			Javascripts.AddRange(incoming.Javascripts);
		}
	}

	public class Trait
	{
		public string Name { get; set; }
		public string SettingPath { get; set; }
		public string Type { get; set; }
		public string DisplayName { get; set; }
		public List<Trait> Children { get; set; }

		public void AddChild(Trait trait)
		{
			(Children = Children ?? new List<Trait>()).Add(trait);
		}

		/// <summary>
		/// The trait at a path of names separated by '\', searched from this trait's children.
		/// </summary>
		public Trait this[string path]
		{
			get
			{
				Trait found = this;
				foreach (var name in path.Split('\\'))
				{
					found = found?.Children?.FirstOrDefault(t => t.Name == name);
				}
				return found;
			}
		}

		internal void Merge(Trait incoming, bool overwrite)
		{
			foreach (var trait in incoming.Children ?? new List<Trait>())
			{
				var same = Children?.FirstOrDefault(t => t.Name == trait.Name);
				if (same != null && !overwrite)
				{
					same.Merge(trait, false);
					continue;
				}
				Children?.Remove(same);
				AddChild(trait);
			}
		}
	}
}
