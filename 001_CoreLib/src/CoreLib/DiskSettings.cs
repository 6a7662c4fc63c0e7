namespace CoreLib
{
	/// <summary>
	/// The page template that shows the open-source licences. The UI, which renders the page, hands
	/// one in through OptionsService's factory; nothing in this library makes one.
	/// </summary>
	public abstract class DiskSettings
	{
		public ServerSet JSEngine { get; set; }

		/// <summary>Redraws the page after the script changed it.</summary>
		public abstract void SearchStore();

		/// <summary>Loads the page's HTML.</summary>
		public abstract void HideDevice(string html);
	}
}
