namespace CoreLib
{
    using Seldevel.Persistence;

    internal sealed class OptionsStack
    {
        /// <summary>
        /// Returns the object as SessionAlreadyInUseException from Persistence, or null when it is
        /// another type.
        /// </summary>
        internal static SessionAlreadyInUseException HideDevice(object value)
        {
            return value as SessionAlreadyInUseException;
        }
    }
}
