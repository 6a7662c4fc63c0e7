using System;

namespace CoreLib
{
	/// <summary>
	/// Typed null: the format provider of number texts (the current culture).
	/// </summary>
	internal sealed class LineQueue
	{
		internal static IFormatProvider keywordsInitialized;
	}
}
