namespace CoreLib
{
    using MagHubShared.Messaging.Messages.SentinelMessages;

    internal sealed class PathLoader
    {
        /// <summary>
        /// Allocates a SampleSetMessageData array of the given length; a negative length throws
        /// OverflowException.
        /// </summary>
        internal static SampleSetMessageData[] HideDevice(int length)
        {
            return new SampleSetMessageData[length];
        }
    }
}
