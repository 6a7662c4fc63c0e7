namespace CoreLib
{
    internal sealed class OutlineDesigner
    {
        /// <summary>
        /// Returns a DirectorySet array's length as nuint; null arrays throw.
        /// </summary>
        internal static nuint HideDevice(DirectorySet[] items)
        {
            return (nuint)items.Length;
        }
    }
}
