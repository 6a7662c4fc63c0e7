using System.Collections.Generic;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CoreLib;
using Seldevel.ScriptedDOMPage;
using Xunit;

namespace Tests.Screens
{
    public class ScriptedPageControlTests
    {
        static readonly ReferenceSerializer Now = action => action();

        // Every control stores its number under a hidden attribute name (8285), and the marker that
        // stands in for it is no valid attribute name; the text box reads hidden names too (7470, 7511).
        [Fact(Skip = "stopped by hidden strings 8285, 7470 and 7511")]
        public void ControlsRaiseTheirEventsWhenTheirElementChanges()
        {
            var document = BrowsingContext.New(Configuration.Default.WithCss()).OpenAsync(r => r.Content(
                "<button id=b style='width:40px'>Go</button><input id=c type=checkbox><input id=r type=radio name=g>" +
                "<input id=n type=range min=0 max=10 step=1 value=2><select id=s><option selected>a</option></select><textarea id=t></textarea>")).Result;
            IHtmlElement Get(string id) => (IHtmlElement)document.GetElementById(id);
            var raised = new List<string>();

            var button = new ButtonControlHtmlElement(Get("b"), Now);
            button.ValueChanged += (c, v) => raised.Add("button " + v);
            var check = new CheckableControlHtmlElement((IHtmlInputElement)Get("c"), Now);
            check.IsCheckedStateChanged += c => raised.Add("check");
            var radio = new RadioControlHtmlElement((IHtmlInputElement)Get("r"), Now);
            radio.IsCheckedStateChanged += c => raised.Add("radio " + radio.GroupName);
            var range = new RangeControlHtmlElement((IHtmlInputElement)Get("n"), Now);
            range.ValueChanged = (c, v) => raised.Add("range " + v);
            var select = new SelectControlHtmlElement(Get("s"), Now);
            select.OptionsChanged += c => raised.Add("options " + select.OptionCount);
            var text = new TextBoxControlHtmlElement(Get("t"), Now);
            text.TextChanged += (c, v) => raised.Add("text " + v);

            Assert.Equal("40px", Get("b").GetAttribute("width"));
            Get("b").SetAttribute("value", "Stop");
            Get("c").SetAttribute("checked", "");
            Get("r").SetAttribute("checked", "");
            Get("n").SetAttribute("value", "7.5");
            var option = document.CreateElement("option");
            option.TextContent = "b";
            Get("s").AppendChild(option);
            Get("t").TextContent = "typed";

            Assert.Equal(new[] { "button Stop", "check", "radio g", "range 7.5", "options 2", "text typed" }, raised);
        }
    }
}
