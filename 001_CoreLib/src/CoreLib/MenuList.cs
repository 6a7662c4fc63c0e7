namespace CoreLib
{
    using MagHubShared.SessionSyncState;

    internal sealed class MenuList
    {
        /// <summary>
        /// Returns a MagnetoSessionSyncState array's length as nuint; null arrays throw
        /// NullReferenceException.
        /// </summary>
        internal static nuint HideDevice(MagnetoSessionSyncState[] items)
        {
            return (nuint)items.Length;
        }
    }
}
