namespace CoreLib
{
    internal sealed class DockingPaneSet
    {
        internal static Seldevel.Settings.BaseConfiguration keywordsInitialized;
    }
}
