using System;

namespace CoreLib
{
	/// <summary>
	/// The text a template wrote.
	/// </summary>
	public class ToolbarSettings : EventArgs
	{
		public string keywordsInitialized;
	}
}
