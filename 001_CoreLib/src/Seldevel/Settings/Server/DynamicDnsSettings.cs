using Seldevel.Common;

namespace Seldevel.Settings.Server
{
	/// <summary>
	/// Refresh interval defaults to five minutes.
	/// </summary>
	public class DynamicDnsSettings : SettingsBase
	{
		[Setting("1", ProductOS.NotSpecified, true)]
		public int UpdateMode { get; set; }

		/// <summary>
		/// Gets or sets the refresh interval in minutes
		/// </summary>
		[Setting("5", ProductOS.NotSpecified, true)]
		public double RefreshIntervalMinutes { get; set; }
	}
}
