namespace CoreLib
{
    using AngleSharp.Html.Dom;

    internal sealed class ImageTable
    {
        /// <summary>
        /// Casts an object to AngleSharp's IHtmlSelectElement; objects that do not implement it
        /// throw InvalidCastException.
        /// </summary>
        internal static IHtmlSelectElement HideDevice(object value)
        {
            return (IHtmlSelectElement)value;
        }
    }
}
