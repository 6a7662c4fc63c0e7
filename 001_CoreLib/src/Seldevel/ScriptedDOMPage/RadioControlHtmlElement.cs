/*
 * Narrows the checkable wrapper to radio inputs and exposes the input's name attribute as the
 * group name that ties radios together.
 */
using AngleSharp.Html.Dom;
using CoreLib;
using System;

namespace Seldevel.ScriptedDOMPage
{
    public class RadioControlHtmlElement : CheckableControlHtmlElement
    {
        public RadioControlHtmlElement(IHtmlInputElement htmlElement, ReferenceSerializer invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            // The base constructor has already accepted checkbox or radio, and this check then
            // rejects checkboxes.
            if (htmlElement.Type != "radio")
            {
                throw new ArgumentException("Should be radio type");
            }
        }

        public new IHtmlInputElement HtmlElement => base.HtmlElement;

        public string GroupName
        {
            get
            {
                return HtmlElement.Name;
            }
            set
            {
                // An unchanged name is not rewritten.
                if (GroupName != value)
                {
                    HtmlElement.Name = value;
                }
            }
        }
        public override string Type => "radio";
    }
}
