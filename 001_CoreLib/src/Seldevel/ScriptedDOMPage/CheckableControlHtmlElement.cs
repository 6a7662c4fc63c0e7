/*
 * Wraps a checkbox or radio input and treats the presence of its checked attribute as its checked
 * state. Changes made through IsChecked and checked-attribute mutations seen by ProcessMutation
 * both raise IsCheckedStateChanged, followed by the base RaiseChanged.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CoreLib;
using System;

namespace Seldevel.ScriptedDOMPage
{
    public class CheckableControlHtmlElement : ControlHtmlElement
    {
        public CheckableControlHtmlElement(IHtmlInputElement htmlElement, ReferenceSerializer invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            if (htmlElement.Type == "checkbox" || htmlElement.Type == "radio")
            {
            }
            else
            {
                throw new ArgumentException("Should be checkbox or radio");
            }
        }

        public new IHtmlInputElement HtmlElement => base.HtmlElement.AsInputElement();

        public event Action<CheckableControlHtmlElement> IsCheckedStateChanged;

        public bool IsChecked
        {
            get
            {
                // Only the attribute's presence counts, so checked="false" still reads as checked.
                return HtmlElement.HasAttribute("checked");
            }
            set
            {
                // Equal values are skipped, so no events fire when the state does not change.
                if (IsChecked != value)
                {
                    if (value)
                    {
                        HtmlElement.SetAttribute("checked", "checked");
                    }
                    else
                    {
                        HtmlElement.RemoveAttribute("checked");
                    }
                    IsCheckedStateChanged?.Invoke(this);
                    RaiseChanged();
                }
            }
        }

        /// <summary>
        /// Reported as checkbox even for radio inputs unless a subclass overrides it.
        /// </summary>
        public override string Type => "checkbox";

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            if (record.Type == MutationRecordType.Attributes)
            {
                var attribute = record.AttributeName;
                // Other attribute mutations go to the base handler only.
                if (attribute == "checked")
                {
                    IsCheckedStateChanged?.Invoke(this);
                    RaiseChanged();
                }
            }
        }
    }
}
