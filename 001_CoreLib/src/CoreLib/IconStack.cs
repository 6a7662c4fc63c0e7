namespace CoreLib
{
    internal sealed class IconStack
    {
        /// <summary>
        /// Allocates a DeviceInfo array of the given length, with elements at default.
        /// </summary>
        internal static DeviceInfo[] HideDevice(int length)
        {
            return new DeviceInfo[length];
        }
    }
}
