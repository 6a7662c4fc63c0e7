/*
 * Resets the referenced TimeSpan to zero length by assigning its default.
 */
namespace CoreLib
{
    using System;

    internal sealed class FileAttribute
    {
        internal static void HideDevice(ref TimeSpan target)
        {
            target = default(TimeSpan);
        }
    }
}
