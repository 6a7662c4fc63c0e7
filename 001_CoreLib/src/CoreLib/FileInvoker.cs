namespace CoreLib
{
    using Seldevel.Model;

    /// <summary>
    /// Returns the object as IHostStatDef, or null if it does not implement it.
    /// </summary>
    internal sealed class FileInvoker
    {
        internal static IHostStatDef HideDevice(object value)
        {
            return value as IHostStatDef;
        }
    }
}
