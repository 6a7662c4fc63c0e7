namespace CoreLib
{
    using System;
    using MagHubShared.Messaging.Messages.MagnetoMessages;

    internal sealed class PaneTree
    {
        /// <summary>
        /// Casts an object to an Action handling LndRequestMessage; null passes, and other types
        /// throw.
        /// </summary>
        internal static Action<LndRequestMessage> HideDevice(object value)
        {
            return (Action<LndRequestMessage>)value;
        }
    }
}
