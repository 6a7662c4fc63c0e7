using System;

namespace Seldevel.Settings
{
	/// <summary>
	/// Exception type for settings that cannot be found.
	/// </summary>
	class SettingsNotFoundException : Exception
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public SettingsNotFoundException()
		{}

		/// <summary>
		/// Constructor.
		/// </summary>
		public SettingsNotFoundException(string message) : base(message)
		{}

		/// <summary>
		/// Constructor.
		/// </summary>
		public SettingsNotFoundException(string message, Exception inner) : base(message, inner)
		{}
	}
}
