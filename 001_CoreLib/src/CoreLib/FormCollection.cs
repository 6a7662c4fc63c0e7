using System;

namespace CoreLib
{
	internal sealed class FormCollection
	{
		internal static Uri keywordsInitialized;
	}
}
