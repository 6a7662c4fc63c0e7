namespace CoreLib
{
    using MagHubShared.Messaging.Messages.SentinelMessages;

    internal sealed class PathInfo
    {
        internal static RouteMessageData[] HideDevice(int length)
        {
            // Allocates a RouteMessageData array of the given length; a negative length throws
            // OverflowException.
            return new RouteMessageData[length];
        }
    }
}
