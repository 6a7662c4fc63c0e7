namespace CoreLib
{
    using System;
    using MagHubShared.Messaging.Messages.SentinelMessages;

    /// <summary>
    /// Casts an object to an Action handling LndDataMessage; null stays null, and any other type
    /// throws.
    /// </summary>
    internal sealed class FileManager
    {
        internal static Action<LndDataMessage> HideDevice(object value)
        {
            return (Action<LndDataMessage>)value;
        }
    }
}
