namespace CoreLib
{
    internal sealed class MethodProvider
    {
        /// <summary>
        /// Casts an object to QueueService; other types throw InvalidCastException.
        /// </summary>
        internal static QueueService HideDevice(object value)
        {
            return (QueueService)value;
        }
    }
}
