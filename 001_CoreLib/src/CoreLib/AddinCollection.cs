namespace CoreLib
{
    using NGraphics;

    internal sealed class AddinCollection
    {
        internal static Brush keywordsInitialized;
    }
}
