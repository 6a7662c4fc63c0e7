/*
 * Wraps a range input and exposes its min, max, step and value attributes as floats. They are
 * parsed and written with the invariant culture, so "0.5" means one half in any locale. Setters
 * only write the attribute. The matching public callback fields are raised from ProcessMutation
 * when the DOM reports that the attribute changed.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CoreLib;
using System;

namespace Seldevel.ScriptedDOMPage
{
    public class RangeControlHtmlElement : ControlHtmlElement
    {
        /// <summary>
        /// No type check is made here, unlike the other control wrappers.
        /// </summary>
        public RangeControlHtmlElement(IHtmlInputElement htmlElement, ReferenceSerializer invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
        }

        public new IHtmlInputElement HtmlElement => base.HtmlElement.AsInputElement();

        public Action<RangeControlHtmlElement, float> MinChanged;

        public float Min
        {
            get
            {
                // The attribute must be present and numeric, because float.Parse throws on a
                // missing (null) or malformed value.
                return float.Parse(HtmlElement.GetAttribute("min"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // HasAttribute is tested first so that short-circuiting keeps the throwing getter
                // from running on a missing attribute. A missing attribute is always written, and
                // an equal value is skipped.
                if (!HtmlElement.HasAttribute("min") || Min != value)
                {
                    // For example, 2.5f is written as "2.5", never "2,5", whatever the current
                    // culture.
                    HtmlElement.SetAttribute("min", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        public Action<RangeControlHtmlElement, float> MaxChanged;

        public float Max
        {
            get
            {
                return  float.Parse(HtmlElement.GetAttribute("max"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture); ;
            }
            set
            {
                if (!HtmlElement.HasAttribute("max") || Max != value)
                {
                    HtmlElement.SetAttribute("max", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        public Action<RangeControlHtmlElement, float> StepChanged;

        public float Step
        {
            get
            {
                return float.Parse(HtmlElement.GetAttribute("step"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                if (!HtmlElement.HasAttribute("step") || Step != value)
                {
                    HtmlElement.SetAttribute("step", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        public Action<RangeControlHtmlElement, float> ValueChanged;

        public float Value
        {
            get
            {
                // Reads the value attribute rather than the input's Value property.
                return float.Parse(HtmlElement.GetAttribute("value"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                if (!HtmlElement.HasAttribute("value") || Value != value)
                {
                    HtmlElement.SetAttribute("value", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        public override string Type => "range";

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            if (record.Type == MutationRecordType.Attributes)
            {
                // Each attribute change re-reads and parses the attribute before invoking its
                // callback, so a removed or non-numeric attribute makes this handler throw. Names
                // other than these four are ignored.
                switch (record.AttributeName)
                {
                    case "min":
                        MinChanged?.Invoke(this, Min);
                        break;

                    case "max":
                        MaxChanged?.Invoke(this, Max);
                        break;

                    case "step":
                        StepChanged?.Invoke(this, Step);
                        break;

                    case "value":
                        ValueChanged?.Invoke(this, Value);
                        break;
                }
            }
        }
    }
}
