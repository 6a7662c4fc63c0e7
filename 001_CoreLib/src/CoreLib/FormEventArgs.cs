namespace CoreLib
{
    using System;
    using MagHubShared.Messaging.Messages.HubMessages;

    /// <summary>
    /// Casts an object to an Action handling SessionDeletedMessage; null passes, and mismatched
    /// types throw InvalidCastException.
    /// </summary>
    internal sealed class FormEventArgs
    {
        internal static Action<SessionDeletedMessage> HideDevice(object value)
        {
            return (Action<SessionDeletedMessage>)value;
        }
    }
}
