namespace CoreLib
{
    using System;
    using MagHubShared.Messaging.Messages.HubMessages;

    internal sealed class NetworkType
    {
        /// <summary>
        /// Casts an object to an Action handling SentinelDeletedMessage; null stays null, and any
        /// other type throws InvalidCastException.
        /// </summary>
        internal static Action<SentinelDeletedMessage> HideDevice(object value)
        {
            return (Action<SentinelDeletedMessage>)value;
        }
    }
}
