namespace CoreLib
{
    internal sealed class GroupToken
    {
        /// <summary>
        /// Returns the object as DirectorySet, or null when it is another type.
        /// </summary>
        internal static DirectorySet HideDevice(object value)
        {
            return value as DirectorySet;
        }
    }
}
