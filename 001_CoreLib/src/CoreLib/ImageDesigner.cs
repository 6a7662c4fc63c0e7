namespace CoreLib
{
    using AngleSharp.Html.Dom;

    internal sealed class ImageDesigner
    {
        /// <summary>
        /// Returns the object as an AngleSharp IHtmlInputElement, or null when it is not one.
        /// </summary>
        internal static IHtmlInputElement HideDevice(object value)
        {
            return value as IHtmlInputElement;
        }
    }
}
