/*
 * Wraps an AngleSharp HTML element as a control. It tracks the control's rendered position and
 * size, which are immutable value types compared by coordinates. It turns DOM focus, blur, click
 * and attribute mutations into .NET events, each routed through the delegate given to the
 * constructor. The constructor wires up the mutation observer and event listeners, so events flow
 * from construction on. SelectOption takes a snapshot of an option element and fills in missing
 * text and value, writing them back to the element.
 */
using AngleSharp.Html.Dom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml.Linq;
using Remoting;
using Jint.Parser.Ast;
using Jint.Parser;
using LiteHtmlSharp;
using AngleSharp.Dom;
using AngleSharp.Css.Dom;
using Seldevel;
using Seldevel.Common;

namespace Seldevel.ScriptedDOMPage
{
#pragma warning disable 0067

	/// <summary>
	/// Immutable coordinate pair with value equality.
	/// </summary>
	public class ControlElementPosition
	{
		public ControlElementPosition(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X
		{
			get;
			private set;
		}

		public double Y
		{
			get;
			private set;
		}

		public override bool Equals(object obj)
		{
			// Compares through object.Equals on boxed doubles, so two NaN coordinates count as
			// equal, unlike the == operator on double.
			if(obj == null || (obj as ControlElementPosition) == null)
				return false;
			else
				return
					object.Equals((obj as ControlElementPosition).X, this.X)
					&&
					object.Equals((obj as ControlElementPosition).Y, this.Y);
		}

		public override int GetHashCode()
		{
			// Hashes the same tuple of coordinates Equals compares, so equal positions give equal
			// hashes.
			return new ValueTuple<double, double>(X, Y).GetHashCode();
		}

		public static bool operator ==(ControlElementPosition a, ControlElementPosition b)
		{
			// Two nulls are equal, exactly one null is unequal, and anything else defers to
			// Equals.
			if(ReferenceEquals(a, null))
			{
				if(ReferenceEquals(b, null))
					return true;
			}

			if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
				return false;

			return a.Equals(b);
		}

		public static bool operator !=(ControlElementPosition a, ControlElementPosition b)
		{
			return !(a == b);
		}
	}

	/// <summary>
	/// Immutable width and height pair, with the same equality rules as ControlElementPosition.
	/// </summary>
	public class ControlElementSize
	{
		public ControlElementSize(double width, double height)
		{
			Width = width;
			Height = height;
		}

		public double Width
		{
			get;
			private set;
		}

		public double Height
		{
			get;
			private set;
		}

		public override string ToString()
		{
			// For example, width 640 and height 480 gives "640x480".
			return string.Format("{0}x{1}", Width, Height);
		}

		public override bool Equals(object obj)
		{
			if(obj == null || (obj as ControlElementSize) == null)
				return false;
			else
				return
					object.Equals((obj as ControlElementSize).Width, this.Width)
					&&
					object.Equals((obj as ControlElementSize).Height, this.Height);
		}

		public override int GetHashCode()
		{
			return new ValueTuple<double, double>(Width, Height).GetHashCode();
		}

		public static bool operator ==(ControlElementSize a, ControlElementSize b)
		{
			if(ReferenceEquals(a, null))
			{
				if(ReferenceEquals(b, null))
					return true;
			}

			if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
				return false;

			return a.Equals(b);
		}

		public static bool operator !=(ControlElementSize a, ControlElementSize b)
		{
			return !(a == b);
		}
	}

	public class ControlHtmlElement
	{
		/// <summary>
		/// Starts at 0,0, so a first SetRect(0, 0, ...) raises no position change.
		/// </summary>
		ControlElementPosition _renderedPosition = new ControlElementPosition(0, 0);

		ControlElementSize _size = new ControlElementSize(0, 0);

		/// <summary>
		/// Static and shared by all instances; the first control created gets ident 1.
		/// </summary>
		static int nextControlIdent = 0;

		protected AngleSharp.Dom.MutationObserver _mutationObserver;

		/// <summary>
		/// Every DOM-originated event and mutation batch is passed through this delegate before any
		/// .NET event is raised.
		/// </summary>
		protected CoreLib.ReferenceSerializer _invokeOnUIThread;

		public ControlHtmlElement(IHtmlElement htmlElement, CoreLib.ReferenceSerializer invokeOnUIThread)
		{
			HtmlElement = htmlElement;
			_invokeOnUIThread = invokeOnUIThread;
			
			LiteHtmlTagIdent = ++nextControlIdent;
			CoreLib.AssistantSet.HideDevice(htmlElement, LiteHtmlTagIdent);

			// Copies an inline style width into the width attribute when present; a null style is
			// skipped by the null-conditional.
			if(!string.IsNullOrEmpty(htmlElement.GetStyle()?.GetWidth()))
			{
				htmlElement.SetAttribute("width", htmlElement.GetStyle().GetWidth());
			}

			if(!string.IsNullOrEmpty(htmlElement.GetStyle()?.GetHeight()))
			{
				htmlElement.SetAttribute("height", htmlElement.GetStyle().GetHeight());
			}

			// Mutation records reach ProcessMutation only by way of MutationCallback and
			// MutationProcessor.
			_mutationObserver = new AngleSharp.Dom.MutationObserver(MutationCallback);
			_mutationObserver.Connect(htmlElement, true, true, true, null, null, null, null);

			// Focus and blur are registered with the capture flag set and click without it.
			htmlElement.AddEventListener("focus", FocusHandler, true);
			htmlElement.AddEventListener("blur", BlurHandler, true);
			htmlElement.AddEventListener("click", ClickHandler, false);
		}

		public IHtmlElement HtmlElement
		{
			get;
			protected set;
		}

		public int LiteHtmlTagIdent
		{
			get;
			set;
		}

		public LiteHtmlSharp.Container LiteHtmlContainer
		{
			get;
			set;
		}

		public event Action<ControlHtmlElement, ControlElementPosition> RenderedPositionChanged;

		public event Action<ControlHtmlElement, ControlElementSize> SizeChanged;

		public event Action<ControlHtmlElement> IsDisabledStateChanged;

		public event Action<ControlHtmlElement> LostFocus;

		public event Action<ControlHtmlElement> GainedFocus;

		public event Action<ControlHtmlElement> Clicked;
		
		public event Action<ControlHtmlElement> Changed;
		
		public event Action<ControlHtmlElement> RemovedFromDom;
		
		public event Action<ControlHtmlElement, IHtmlElement, string> AttributeChanged;

		public void DoAttributeChanged(ControlHtmlElement control, IHtmlElement elem, string attribute)
		{
			// Copied to a local first, so an unsubscribe between the check and the call cannot
			// leave a null delegate to invoke.
			var attrChanged = AttributeChanged;

			if(attrChanged != null)
				attrChanged(control, elem, attribute);
		}

		/// <summary>
		/// Subclasses override this to name their kind of control.
		/// </summary>
		public virtual string Type
		{
			get
			{
				return "Control";
			}
		}

		public void SubscribeChange(Action<ControlHtmlElement> callback)
		{
			Changed += callback;
		}

		public void SubscribeLostFocus(Action<ControlHtmlElement> callback)
		{
			LostFocus += callback;
		}

		public string ID
		{
			get
			{
				return HtmlElement.Id;
			}
		}

		public string OnClickExpression
		{
			get
			{
				return HtmlElement.GetAttribute("onclick");
			}

			set
			{
				HtmlElement.SetAttribute("onclick", value);
			}
		}

		public string OnChangeExpression
		{
			get
			{
				return HtmlElement.GetAttribute("onchange");
			}

			set
			{
				HtmlElement.SetAttribute("onchange", value);
			}
		}

		public bool IsDisabled
		{
			get
			{
				// Only the attribute's presence counts, so disabled="false" still reads as
				// disabled.
				return HtmlElement.HasAttribute("disabled");
			}

			set
			{
				// Writes only on a real change, so no redundant attribute mutation reaches the
				// observer.
				if(IsDisabled != value)
				{
					if(value)
					{
						HtmlElement.SetAttribute("disabled", "disabled");
					}
					else
					{
						HtmlElement.RemoveAttribute("disabled");
					}
				}
			}
		}

		/// <summary>
		/// Compares truncated ints: a stored X of 10.7 against posX 10 counts as unchanged. Both
		/// fields are updated before either event fires, so handlers see the new position and size
		/// together.
		/// </summary>
		public void SetRect(int posX, int posY, int width, int height)
		{
			var newPos =
				(int)_renderedPosition.X != posX ||
				(int)_renderedPosition.Y != posY;

			var newSize =
				(int)_size.Width != width ||
				(int)_size.Height != height;

			if(newPos)
				_renderedPosition = new ControlElementPosition(posX, posY);

			if(newSize)
				_size = new ControlElementSize(width, height);

			if(newPos)
				RenderedPositionChanged?.Invoke(this, _renderedPosition);

			if(newSize)
				SizeChanged?.Invoke(this, _size);
		}

		public ControlElementPosition RenderedPosition
		{
			get
			{
				return _renderedPosition;
			}
			set
			{
				// Uses the value-equality operator, so assigning an equal but distinct instance
				// raises nothing.
				if(_renderedPosition != value)
				{
					_renderedPosition = value;

					RenderedPositionChanged?.Invoke(this, value);
				}
			}
		}

		public ControlElementSize Size
		{
			get
			{
				return _size;
			}

			set
			{
				if(_size != value)
				{
					_size = value;

					SizeChanged?.Invoke(this, _size);
				}
			}
		}

		/// <summary>
		/// Nothing in this class calls this; RemovedFromDom fires only when outside code calls it.
		/// </summary>
		public void TriggerRemovedFromDom()
		{
			RemovedFromDom?.Invoke(this);
		}

		/// <summary>
		/// The sender and event are ignored, which lets Focus and Blur call these handlers with
		/// null.
		/// </summary>
		void FocusHandler(object sender, AngleSharp.Dom.Events.Event e)
		{
			_invokeOnUIThread(() =>
			{
				GainedFocus?.Invoke(this);
			});
		}

		void BlurHandler(object sender, AngleSharp.Dom.Events.Event e)
		{
			_invokeOnUIThread(() =>
			{
				LostFocus?.Invoke(this);
			});
		}

		void ClickHandler(object sender, AngleSharp.Dom.Events.Event e)
		{
			_invokeOnUIThread(() =>
			{
				Clicked?.Invoke(this);
			});
		}

		protected void RaiseChanged()
		{
			Changed?.Invoke(this);
		}

		/// <summary>
		/// The whole batch goes through the delegate in one call; MutationProcessor then handles
		/// the records in order.
		/// </summary>
		void MutationCallback(AngleSharp.Dom.IMutationRecord[] records, AngleSharp.Dom.MutationObserver observer)
		{
			_invokeOnUIThread (() => MutationProcessor (records, observer));
		}

		void MutationProcessor(AngleSharp.Dom.IMutationRecord[] records, AngleSharp.Dom.MutationObserver observer)
		{
			foreach (var record in records)
			{
				ProcessMutation(record);
			}
		}

		public void Focus()
		{
			// GainedFocus is raised by the direct handler call below, whether or not DoFocus
			// dispatches a DOM focus event.
			HtmlElement.DoFocus();

			FocusHandler(this, null);
		}

		public void Blur()
		{
			HtmlElement.DoBlur();
			
			BlurHandler(this, null);
		}

		/// <summary>
		/// The base handles only attribute records for "disabled"; overrides should call it to keep
		/// IsDisabledStateChanged working.
		/// </summary>
		protected virtual void ProcessMutation(IMutationRecord record)
		{
			if(record.Type == "attributes")
			{
				string a = record.AttributeName;

				if(a == "disabled")
				{
					IsDisabledStateChanged?.Invoke(this);
				}
			}
		}
	}

	/// <summary>
	/// Snapshot of an option element's state at the moment it was read.
	/// </summary>
	public class SelectOption
	{
		public SelectOption(bool disabled, string text, bool selected, string value)
		{
			Disabled = disabled;
			Text = text;
			Selected = selected;
			Value = value;
		}

		public bool Disabled
		{
			get;
			private set;
		}

		public string Text
		{
			get;
			private set;
		}

		public bool Selected
		{
			get;
			private set;
		}

		public string Value
		{
			get;
			private set;
		}

		public static SelectOption FromElement(IHtmlOptionElement el)
        {
            // Disabled and selected come from attribute presence, not from the element's current
            // state.
            var opt = new SelectOption(el.HasAttribute("disabled"), el.Text, el.HasAttribute("selected"), el.Value);

            if(String.IsNullOrEmpty(opt.Text))
            {
                // An empty Text falls back to the node's text content and is written back to the
                // element. An empty Value then takes that text, so an option with text "Red" and
                // no value gets value "Red".
                opt.Text = ((INode)el).Text();
                el.Text = opt.Text;
            }

            if(String.IsNullOrEmpty(opt.Value))
            {
                opt.Value = opt.Text;
                el.Value = opt.Text;
            }

            return opt;
        }

		/// <summary>
		/// Selected is not compared, so two options that differ only in selection count as the
		/// same.
		/// </summary>
		public bool AreSame(SelectOption opt)
		{
			if(opt.Disabled == Disabled)
			{
				if(opt.Text == Text)
				{
					return opt.Value == Value;
				}
			}

			return false;
		}
	}
}
