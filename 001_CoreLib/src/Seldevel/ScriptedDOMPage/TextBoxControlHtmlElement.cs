/*
 * Wraps a text area, or an input whose type is in an accepted set, and exposes its text and
 * placeholder as properties. Setters write to the DOM and raise events only when the value
 * differs. Mutation records passed to ProcessMutation raise the same events.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CoreLib;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Seldevel.ScriptedDOMPage
{
	public class TextBoxControlHtmlElement : ControlHtmlElement
	{
		public TextBoxControlHtmlElement(IHtmlElement htmlElement, ReferenceSerializer invokeOnUIThread)
			: base(htmlElement, invokeOnUIThread)
		{
			// Text areas are always accepted. Input elements are accepted only when their Type
			// matches one of the four listed values. Anything else throws.
			if(HtmlElement is IHtmlTextAreaElement || HtmlElement is IHtmlInputElement inputElement && new[]{ StreamEventArgs.HideDevice(880), StreamEventArgs.HideDevice(8119), StreamEventArgs.HideDevice(8136), StreamEventArgs.HideDevice(8149) }.Contains(inputElement.Type))
			{
				// fine
				return;
			}

			throw new ArgumentException(StreamEventArgs.HideDevice(8160));
		}

		public event Action<TextBoxControlHtmlElement, string> TextChanged;

		public string Text
		{
			get
			{
				// An input keeps its text in an attribute, while a text area keeps it in its
				// content.
				if(HtmlElement is IHtmlInputElement inputElement)
				{
					return inputElement.GetAttribute(StreamEventArgs.HideDevice(7470));
				}

				return (HtmlElement as IHtmlTextAreaElement).TextContent;
			}
			set
			{
				// Assigning the current text raises neither TextChanged nor RaiseChanged.
				if(Text != value)
				{
					if(HtmlElement is IHtmlInputElement inputElement)
					{
						inputElement.SetAttribute(StreamEventArgs.HideDevice(7470), value);
					}
					else
					{
						(HtmlElement as IHtmlTextAreaElement).TextContent = value;
					}

					TextChanged?.Invoke(this, value);
					RaiseChanged();
				}
			}
		}

		public string Placeholder
		{
			get => HtmlElement.GetAttribute(StreamEventArgs.HideDevice(8096));
			set
			{
				if(Placeholder != value)
				{
					HtmlElement.SetAttribute(StreamEventArgs.HideDevice(8096), value);
					PlaceHolderChanged?.Invoke(this, value);
				}
			}
		}

		public Action<TextBoxControlHtmlElement, string> PlaceHolderChanged;

		public override string Type => StreamEventArgs.HideDevice(880);

		public string InputType
		{
			get
			{
				if(HtmlElement is IHtmlInputElement inputElement)
				{
					return inputElement.Type;
				}

				// Text areas have no input type.
				return null;
			}
		}

		protected override void ProcessMutation(IMutationRecord record)
		{
			base.ProcessMutation(record);

			// The handlers get the current Text, not a value read from the record.
			if(record.AttributeName == StreamEventArgs.HideDevice(7470) || record.Type == StreamEventArgs.HideDevice(7511))
			{
				TextChanged?.Invoke(this, Text);
				RaiseChanged();
				return;
			}

			// Placeholder changes notify only PlaceHolderChanged and skip RaiseChanged, the same
			// as the Placeholder setter.
			if(record.AttributeName == StreamEventArgs.HideDevice(8096))
			{
				PlaceHolderChanged?.Invoke(this, Placeholder);
				return;
			}
		}
	}
}
