namespace CoreLib
{
    internal sealed class PackageContext
    {
        internal static void HideDevice(ref float? target)
        {
            // Clears the referenced nullable float so that its HasValue becomes false.
            target = default(float?);
        }
    }
}
