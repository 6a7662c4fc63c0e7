using Newtonsoft.Json;

namespace MetaUI.Dynamic
{
	public static class ReferenceHelper
	{
		/// <summary>
		/// Reads a layout file's JSON into a trait tree.
		/// </summary>
		public static TraitTree LoadTree(string json) => JsonConvert.DeserializeObject<TraitTree>(json);

		/// <summary>
		/// Stand-in: the layout files and the form of the references inside them are not in the
		/// tree, so the loaded tree is left as it is.
		/// </summary>
		public static void MergeReferences(TraitTree tree)
		{
		}
	}
}
