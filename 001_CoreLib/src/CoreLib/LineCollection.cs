namespace CoreLib
{
    using MagHubShared.Messaging.Messages.MagnetoMessages;

    internal sealed class LineCollection
    {
        /// <summary>
        /// Returns the object as StartMessage from the Magneto message namespace, or null when it
        /// is not one.
        /// </summary>
        internal static StartMessage HideDevice(object value)
        {
            return value as StartMessage;
        }
    }
}
