namespace CoreLib
{
    internal sealed class MenuQueue
    {
        /// <summary>
        /// Clears the referenced nullable long so it no longer has a value.
        /// </summary>
        internal static void HideDevice(ref long? target)
        {
            target = default(long?);
        }
    }
}
