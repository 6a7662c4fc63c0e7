using MetaUI;

namespace CoreLib
{
	internal sealed class EmulatorList
	{
		internal static MetaSettings keywordsInitialized;
	}
}
