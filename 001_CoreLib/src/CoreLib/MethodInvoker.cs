namespace CoreLib
{
    internal sealed class MethodInvoker
    {
        /// <summary>
        /// Allocates an OutlineSerializer array of the given length, with entries at default.
        /// </summary>
        internal static OutlineSerializer[] HideDevice(int length)
        {
            return new OutlineSerializer[length];
        }
    }
}
