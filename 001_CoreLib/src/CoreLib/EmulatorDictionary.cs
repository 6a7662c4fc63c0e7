/*
 * Allocates an ISessionSyncState array of the given length with all slots null; a negative length
 * throws OverflowException.
 */
namespace CoreLib
{
    using Seldevel.Persistence;

    internal sealed class EmulatorDictionary
    {
        internal static ISessionSyncState[] HideDevice(int length)
        {
            return new ISessionSyncState[length];
        }
    }
}
