using Seldevel.Common;

namespace Seldevel.Settings.Server
{
	public class AdHocSettings : SettingsBase
	{
		#region Properties
		/// <summary>
		/// Text defaults are converted to the property type when the settings object is built.
		/// </summary>
		[Setting("true", ProductOS.NotSpecified, true)]
		public bool StartNewSessionsAdHocMode { get; set; }

		/// <summary>
		/// Gets or sets whether or not we save the ad-hocs to our squad list if they used them long enough (AKA PersistTimeThresholdMinutes)
		/// </summary>
		[Setting("true", ProductOS.NotSpecified, true)]
		public bool PersistAdHocsOverTime { get; set; }

		/// <summary>
		/// Get or sets the ad-hoc persist time threshold in minutes
		/// </summary>
		[Setting("5", ProductOS.NotSpecified, true)]
		public double PersistTimeThresholdMinutes { get; set; }
		#endregion
	}
}
