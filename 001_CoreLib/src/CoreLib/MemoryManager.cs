namespace CoreLib
{
    using AngleSharp.Dom.Html;

    internal sealed class MemoryManager
    {
        internal static IHtmlTextAreaElement HideDevice(object value)
        {
            // Returns null for other HTML elements that are not a textarea.
            return value as IHtmlTextAreaElement;
        }
    }
}
