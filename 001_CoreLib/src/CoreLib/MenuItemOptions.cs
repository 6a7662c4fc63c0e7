namespace CoreLib
{
    using MagHubShared.Messaging.Messages.SentinelMessages;

    internal sealed class MenuItemOptions
    {
        /// <summary>
        /// Returns the object as ExceptionBundleMessageData from the Sentinel message namespace, or
        /// null when it is not one.
        /// </summary>
        internal static ExceptionBundleMessageData HideDevice(object value)
        {
            return value as ExceptionBundleMessageData;
        }
    }
}
