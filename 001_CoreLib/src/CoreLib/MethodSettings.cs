namespace CoreLib
{
    using Seldevel.ExceptionManagement;

    internal sealed class MethodSettings
    {
        /// <summary>
        /// Returns the object as ExceptionBundle from ExceptionManagement, or null when it is not
        /// one.
        /// </summary>
        internal static ExceptionBundle HideDevice(object value)
        {
            return value as ExceptionBundle;
        }
    }
}
