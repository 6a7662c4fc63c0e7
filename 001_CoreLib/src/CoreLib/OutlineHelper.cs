namespace CoreLib
{
    using MagHubShared.Messaging.Messages.SentinelMessages;

    internal sealed class OutlineHelper
    {
        /// <summary>
        /// Returns the object as BatchUpdateMessage from the Sentinel message namespace, or null
        /// otherwise.
        /// </summary>
        internal static BatchUpdateMessage HideDevice(object value)
        {
            return value as BatchUpdateMessage;
        }
    }
}
