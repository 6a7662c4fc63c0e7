namespace CoreLib
{
    using MagHubShared.Messaging.Messages.MagnetoMessages;

    internal sealed class LineContext
    {
        /// <summary>
        /// Returns the object as PauseMessage from the Magneto message namespace, or null
        /// otherwise.
        /// </summary>
        internal static PauseMessage HideDevice(object value)
        {
            return value as PauseMessage;
        }
    }
}
