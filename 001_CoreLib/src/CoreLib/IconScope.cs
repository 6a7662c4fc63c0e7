namespace CoreLib
{
    using Seldevel.ScriptedDOMPage;

    internal sealed class IconScope
    {
        /// <summary>
        /// Returns the object as ControlElementSize, or null when the object is not one.
        /// </summary>
        internal static ControlElementSize HideDevice(object value)
        {
            return value as ControlElementSize;
        }
    }
}
