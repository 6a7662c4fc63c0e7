/*
 * Saves an integer in an element attribute as text; reading parses it back and throws if the
 * attribute is missing or non-numeric.
 */
namespace CoreLib
{
	public static class AssistantSet
	{
		public static void HideDevice(this AngleSharp.Html.Dom.IHtmlElement element, int value)
		{
			element.SetAttribute(StreamEventArgs.HideDevice(8285), value.ToString());
		}

		public static int JoinBookmark(this AngleSharp.Html.Dom.IHtmlElement element)
		{
			return int.Parse(element.GetAttribute(StreamEventArgs.HideDevice(8285)));
		}
	}
}
