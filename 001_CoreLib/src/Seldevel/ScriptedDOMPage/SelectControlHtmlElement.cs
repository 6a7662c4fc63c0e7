/*
 * Wraps a select element and keeps a snapshot of its options and selected index, so that DOM
 * mutations can be turned into OptionsChanged, SelectedIndexChanged and RaiseChanged
 * notifications. Selection is modelled by the selected attribute on option elements, which is read
 * and written directly. ProcessMutation routes child-list, selected and contenteditable mutations
 * to CheckOptionsChanged. That method compares a fresh option list with the snapshot, and the
 * current index with the last reported one. Setting SelectedOptionIndex raises its events itself
 * and records the new index first.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CoreLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldevel.ScriptedDOMPage
{
    public class SelectControlHtmlElement : ControlHtmlElement
    {
        public SelectControlHtmlElement(IHtmlElement htmlElement, ReferenceSerializer invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            if (htmlElement.AsSelectElement() == null)
            {
                throw new ArgumentException("Should be a select element.");
            }
        }

        public IHtmlSelectElement HtmlElement => base.HtmlElement.AsSelectElement();

        /// <summary>
        /// Snapshot of the options as last reported. It starts empty, so the first check that finds
        /// any options raises OptionsChanged.
        /// </summary>
        List<SelectOption> _lastOptions = new List<SelectOption>();
        /// <summary>
        /// Starts at int.MaxValue, which no index from SelectedOptionIndex (-1 or a valid position)
        /// can equal, so the first check always raises SelectedIndexChanged.
        /// </summary>
        int _lastSelectedIndexChange = int.MaxValue;

        public event Action<SelectControlHtmlElement> OptionsChanged;

        public event Action<SelectControlHtmlElement> SelectedIndexChanged;

        public event Action<SelectControlHtmlElement, string> TextChanged;

        /// <summary>
        /// Builds a new list of SelectOption values on each call, one per option in document order.
        /// </summary>
        public List<SelectOption> GetOptions()
        {
            var list = new List<SelectOption>();

            foreach (var optionElement in HtmlElement.Options)
            {
                list.Add(SelectOption.FromElement(optionElement));
            }

            return list;
        }

        public int OptionCount => HtmlElement.Options.Length;

        public bool IsEditable
        {
            get
            {
                return HtmlElement.HasAttribute("contenteditable");
            }
            set
            {
                if (IsEditable != value)
                {
                    if (value)
                    {
                        HtmlElement.SetAttribute("contenteditable", "contenteditable");
                    }
                    else
                    {
                        HtmlElement.RemoveAttribute("contenteditable");
                    }
                }
            }
        }

        public void SubscribeSelectedIndexChange(Action<ControlHtmlElement> callback)
        {
            // The callback is wrapped in a new lambda and no handle is returned, so this
            // subscription cannot later be removed with SelectedIndexChanged -=.
            SelectedIndexChanged += (ISelect) => callback(ISelect);
        }

        void CheckOptionsChanged()
        {
            var newOptions = GetOptions();

            bool shouldRaiseChanged = false;

            // A difference in count alone marks a change. Otherwise the options are compared
            // pairwise with AreSame.
            if (newOptions.Count != _lastOptions.Count)
            {
                shouldRaiseChanged = true;
            }
            else
            {
                for (int i = 0; i < newOptions.Count; i++)
                {
                    if (!newOptions[i].AreSame(_lastOptions[i]))
                    {
                        shouldRaiseChanged = true;
                    }
                }
            }

            if (shouldRaiseChanged)
            {
                // The snapshot is replaced only when a difference was found.
                _lastOptions = newOptions;
                OptionsChanged?.Invoke(this);
            }

            var selectedIndex = SelectedOptionIndex;

            if (_lastSelectedIndexChange != selectedIndex)
            {
                _lastSelectedIndexChange = selectedIndex;
                SelectedIndexChanged?.Invoke(this);
                // A selection change also leads to RaiseChanged, which runs at most once per check
                // even if both the options and the selection changed.
                shouldRaiseChanged = true;
            }

            if (shouldRaiseChanged)
            {
                RaiseChanged();
            }
        }

        public string SelectionOptionValue
        {
            get
            {
                // Returns the value of the first option that carries a selected attribute, or null
                // if none does.
                var o = HtmlElement.Options.FirstOrDefault(q => q.HasAttribute("selected"));

                return o?.Value;
            }
        }

        /// <summary>
        /// Used to set an attribute on the select item called "value" that may be used to show 
        /// a preview in a divitem that has the select item embedded inside.
        /// The user should typically ignore this and few cases (like rangecontrol) use it to 
        /// display a value
        /// </summary>	
        public string Text
        {
            get
            {
                if (HtmlElement != null)
                {
                    // Reads the select element's own value attribute, not the value of any option.
                    return HtmlElement.GetAttribute("value");
                }
                else
                {
                    return "";
                }
            }
            set
            {
                if (Text != value)
                {
                    if (HtmlElement != null)
                    {
                        HtmlElement.SetAttribute("value", value);
                    }
                    // TextChanged and RaiseChanged fire from this setter, and this class's
                    // ProcessMutation does not raise TextChanged.
                    TextChanged?.Invoke(this, value);
                    RaiseChanged();
                }
            }
        }


        /// <summary>
        /// The user should typically us the SelectionOptionValue, as it is more resilient and also gives the 
        /// actual value and not the prepended value.
        /// </summary>	
        public int SelectedOptionIndex
        {
            get
            {
                var l = HtmlElement.Options.ToList();
                // Gives the index of the first option with a selected attribute, or -1 if none has
                // one. For options a, b (selected), c this is 1.
                var index = l.FindIndex(o => o.HasAttribute("selected"));
                return index;
            }
            set
            {
                if (SelectedOptionIndex != value)
                {
                    // Marks only the option at position value as selected and clears every other
                    // one, so -1 or an out-of-range index leaves no option selected.
                    for (int i = 0; i < HtmlElement.Options.Count(); i++)
                    {
                        if (i == value)
                        {
                            HtmlElement.Options.ElementAt(i).SetAttribute("selected", "selected");
                        }
                        else
                        {
                            HtmlElement.Options.ElementAt(i).RemoveAttribute("selected");
                        }
                    }
                    // The mutations of this change then raise nothing more.
                    _lastSelectedIndexChange = SelectedOptionIndex;
                    SelectedIndexChanged?.Invoke(this);
                    RaiseChanged();
                }
            }
        }


        public override string Type => "select";

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            // Mutations of the "selected" attribute run the check here, so the branch below never
            // sees "selected".
            if (record.AttributeName?.ToLower() == "selected")
            {
                CheckOptionsChanged();
            }
            else if (record.Type == MutationRecordType.ChildList || record.AttributeName == "selected" || record.AttributeName == "option")
            {
                CheckOptionsChanged();
            }

            // Toggling contenteditable reruns the same comparison, and events fire only if the
            // options or the selection differ from what was last reported.
            if (record.AttributeName?.ToLower() == "contenteditable")
            {
                CheckOptionsChanged();
            }

        }
    }
}
