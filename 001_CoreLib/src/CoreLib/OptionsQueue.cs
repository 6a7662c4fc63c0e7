namespace CoreLib
{
    using MagHubShared.Messaging.Messages.SentinelMessages;

    internal sealed class OptionsQueue
    {
        /// <summary>
        /// Allocates a HostMessageData array of the given length; a negative length throws
        /// OverflowException.
        /// </summary>
        internal static HostMessageData[] HideDevice(int length)
        {
            return new HostMessageData[length];
        }
    }
}
