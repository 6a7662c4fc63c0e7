using System;

namespace CoreLib
{
	/// <summary>
	/// Stand-in for the licence-key parser. The key format is not in the tree, so no key can be
	/// read: every key parses as malformed (HideDevice false) with the reason in ExtractEditor,
	/// and the licence code refuses it as InvalidKeyString. It parses only; it never makes a key.
	/// </summary>
	public class TextFileStack
	{
		public enum PartitionInfo { keywordsInitialized, currentData, logID }

		public enum PackageTable { keywordsInitialized, currentData, queryHeader }

		/// <summary>True when the key was read.</summary>
		public bool HideDevice { get; private set; }

		/// <summary>Why the key could not be read.</summary>
		public string ExtractEditor { get; private set; }

		public PartitionInfo Product { get; private set; }

		public string FormattedKey { get; private set; }

		/// <summary>The key needs a server check.</summary>
		public bool EnableEditor { get; private set; }

		/// <summary>End of maintenance.</summary>
		public DateTime? LoadPackage { get; private set; }

		/// <summary>Expiry of a temporary key.</summary>
		public DateTime? UnregisterServer { get; private set; }

		public PackageTable DistMethod { get; private set; }

		public static TextFileStack HideProcess(string key, bool flag)
		{
			return new TextFileStack { FormattedKey = key, ExtractEditor = "The key code could not be read" };
		}
	}
}
