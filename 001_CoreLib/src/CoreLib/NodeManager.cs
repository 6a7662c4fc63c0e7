namespace CoreLib
{
    using Seldevel.ExceptionManagement;

    internal sealed class NodeManager
    {
        /// <summary>
        /// Returns an ExceptionBundle array's length as nuint; null arrays throw
        /// NullReferenceException.
        /// </summary>
        internal static nuint HideDevice(ExceptionBundle[] items)
        {
            return (nuint)items.Length;
        }
    }
}
