using AngleSharp.Html.Dom;

namespace Seldevel.ScriptedDOMPage
{
    /// <summary>
    /// Typed views of an element; null when the element is of another kind.
    /// </summary>
    public static class HtmlElementExtensions
    {
        public static IHtmlInputElement AsInputElement(this IHtmlElement element) => element as IHtmlInputElement;

        public static IHtmlSelectElement AsSelectElement(this IHtmlElement element) => element as IHtmlSelectElement;

        public static IHtmlButtonElement AsButtonElement(this IHtmlElement element) => element as IHtmlButtonElement;
    }
}
