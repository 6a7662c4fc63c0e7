using System.Collections.Generic;
using System.IO;

namespace CoreLib
{
	/// <summary>
	/// Keeps the stored licence settings (SolutionFactory: bundle, key code, user, e-mail, mode) in
	/// one text file, in SolutionFactory's own text form. It holds no trial stores.
	/// </summary>
	public class LicenseSettingsFile : ProjectProvider
	{
		private readonly string path;

		public LicenseSettingsFile(string path)
		{
			this.path = path;
		}

		public void HideDevice(SolutionFactory settings) => File.WriteAllText(path, settings.DeployConfig());

		public SolutionFactory JoinBookmark() => File.Exists(path) ? SolutionFactory.SearchStore(File.ReadAllText(path)) : new SolutionFactory();

		/// <summary>No caller in the tree.</summary>
		public void EnableEditor() { }

		public IEnumerable<DatabaseSet> UnregisterServer => new DatabaseSet[0];
	}
}
