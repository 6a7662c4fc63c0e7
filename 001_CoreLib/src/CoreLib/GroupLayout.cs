namespace CoreLib
{
    internal sealed class GroupLayout
    {
        /// <summary>
        /// Resets the referenced TextFileResolver to its default value through the ref parameter.
        /// </summary>
        internal static void HideDevice(ref TextFileResolver target)
        {
            target = default(TextFileResolver);
        }
    }
}
