/*
 * Wraps a DOM button, either a button element or an input of type button, and exposes its
 * displayed value as one string property. The value is read from and written to the input's value
 * attribute, then the button's non-empty value attribute, or else the button's text content, in
 * that order. Writes through Value and DOM mutations passed to ProcessMutation both raise
 * ValueChanged.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CoreLib;
using System;

namespace Seldevel.ScriptedDOMPage
{
    /// <summary>
    /// Can either be a button element (with a value) or an input element of type button
    /// </summary>
    public class ButtonControlHtmlElement : ControlHtmlElement
    {
        public ButtonControlHtmlElement(IHtmlElement htmlElement, ReferenceSerializer invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            // Rejects any element that is neither a button nor an input, and any input whose type
            // differs from Type, which is "button" here.
            if (htmlElement.AsButtonElement() == null && htmlElement.AsInputElement() == null ||
                (htmlElement.AsInputElement() != null && htmlElement.AsInputElement().Type != Type))
            {
                throw new ArgumentException("HtmlElement should be a button element or a input element of type button");
            }
        }

        IHtmlButtonElement AsButtonElement => base.HtmlElement.AsButtonElement();
        IHtmlInputElement AsInputElement => base.HtmlElement.AsInputElement();

        public event Action<ControlHtmlElement, string> ValueChanged;

        public string Value
        {
            get
            {
                if (AsInputElement != null)
                {
                    return AsInputElement.GetAttribute("value");
                }
                else if (!string.IsNullOrEmpty(AsButtonElement.GetAttribute("value")))
                {
                    return AsButtonElement.GetAttribute("value");
                }
                else
                {
                    return AsButtonElement.TextContent;
                }
            }
            set
            {
                // The setter picks its target with the same three-way test as the getter, and it
                // does nothing when the text is unchanged.
                if (Value != value)
                {
                    if (AsInputElement != null)
                    {
                        AsInputElement.SetAttribute("value", value);
                    }
                    else if (!string.IsNullOrEmpty(AsButtonElement.GetAttribute("value")))
                    {
                        AsButtonElement.SetAttribute("value", value);
                    }
                    else
                    {
                        AsButtonElement.TextContent = value;
                    }
                    ValueChanged?.Invoke(this, value);
                }
            }
        }

        public override string Type => "button";

        public void Click()
        {
            (AsInputElement as  IHtmlElement)?.DoClick();
            AsButtonElement?.DoClick();
        }

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            if (record.Type == MutationRecordType.Attributes)
            {
                if (record.AttributeName == "value")
                {
                    ValueChanged?.Invoke(this, Value);
                    return;
                }
            }

            // Text edits inside a button arrive as character-data mutations and change the
            // text-content fallback, so they also report the new Value.
            if (record.Type == MutationRecordType.CharacterData)
            {
                ValueChanged?.Invoke(this, Value);
            }
        }
    }
}
