namespace CoreLib
{
    internal sealed class PathSite
    {
        internal static void HideDevice(ref bool? target)
        {
            // Clears the referenced nullable bool, leaving it with no value.
            target = default(bool?);
        }
    }
}
