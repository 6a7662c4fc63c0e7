/*
 * Extension that builds a Color from four members of a BuilderConverter, casting the fourth to
 * double.
 */
using NGraphics;
using Utils;

namespace CoreLib
{
	public static class DiskService
	{
		public static Color HideDevice(this BuilderConverter keywordsInitialized)
		{
			return new Color(keywordsInitialized.DeployConfig, keywordsInitialized.SearchStore, keywordsInitialized.QuoteNode, (double) keywordsInitialized.ExtractMethod);
		}
	}
}
