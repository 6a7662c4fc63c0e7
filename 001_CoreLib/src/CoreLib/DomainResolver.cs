using System;

namespace CoreLib
{
	/// <summary>
	/// Program information: version text, platform and build date; Version is the parsed version
	/// text (0.0 when it is not a version).
	/// </summary>
	public class DomainResolver
	{
		public DomainResolver(string version, string platform, DateTime buildDate)
		{
			EnableEditor = version;
			Platform = platform;
			BuildDate = buildDate;
			Version = System.Version.TryParse(version, out var v) ? v : new Version(0, 0);
		}

		/// <summary>The version text.</summary>
		public string EnableEditor { get; }

		public Version Version { get; }

		public string Platform { get; }

		public DateTime BuildDate { get; }

		public override string ToString() => EnableEditor + " " + Platform;
	}
}
