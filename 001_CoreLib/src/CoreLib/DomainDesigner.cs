using System;

namespace CoreLib
{
	/// <summary>
	/// Stand-in for the trial engine. The trial record format and length are not in the tree and no
	/// trial date may be set, so it keeps no record and always refuses: the trial counts as expired
	/// with no days left, and SearchStore (setting the trial dates) throws.
	/// </summary>
	public class DomainDesigner
	{
		/// <summary>Adds a persistent store of the trial record; this stand-in reads none.</summary>
		public void OrderXmlFile(DatabaseSet store) { }

		/// <summary>Loads or updates the trial record; there is none to load.</summary>
		public void HideProcess() { }

		/// <summary>The trial has expired.</summary>
		public bool UnregisterServer => true;

		/// <summary>Days left.</summary>
		public int ExtractEditor => 0;

		/// <summary>Days run and run count.</summary>
		public int LoadPackage => 0;

		/// <summary>Trial expiry date.</summary>
		public DateTime JoinBookmark => DateTime.MinValue;

		/// <summary>Install date.</summary>
		public DateTime HideDevice => DateTime.MinValue;

		public void SearchStore(DateTime first, DateTime second, DateTime third)
		{
			throw new NotSupportedException("Trial dates cannot be set");
		}
	}
}
