namespace CoreLib
{
    internal sealed class ActivatorCollection
    {
        internal static ToolboxQueue keywordsInitialized;
    }
}
