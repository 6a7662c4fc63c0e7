namespace CoreLib
{
    using AngleSharp.Dom;

    internal sealed class ImageEditor
    {
        /// <summary>
        /// Returns an AngleSharp INode array's length as nuint; null arrays throw.
        /// </summary>
        internal static nuint HideDevice(INode[] items)
        {
            return (nuint)items.Length;
        }
    }
}
