using MetaUI;

namespace CoreLib
{
	internal sealed class StubHelper
	{
		internal static Trait keywordsInitialized;
	}
}
