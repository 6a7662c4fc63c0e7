namespace CoreLib
{
    using AngleSharp.Html.Dom;

    internal sealed class MemoryManager
    {
        /// <summary>
        /// Returns the object as AngleSharp's IHtmlTextAreaElement, or null when it is not one.
        /// </summary>
        internal static IHtmlTextAreaElement HideDevice(object value)
        {
            return value as IHtmlTextAreaElement;
        }
    }
}
