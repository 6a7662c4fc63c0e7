using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Text;
using CoreLib;
using ScreenService;
using Xunit;

namespace Tests.Screens
{
    public class ScreenServerTests
    {
        class Store : RegistrySite
        {
            public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
            public override byte[] UnregisterServer(string name) => Files.TryGetValue(name, out var text) ? Encoding.UTF8.GetBytes(text) : null;
        }

        static string Code(string code) => StreamEventArgs.HideDevice(6187).Substring(0, 2) + code + StreamEventArgs.HideDevice(6231).Substring(0, 2);

        [Fact]
        public void GetsAPageAndDoesAnActionOnIt()
        {
            var store = new Store();
            store.Files["hello.html"] = Code(" if (args.name) state.name = args.name; write('<p>' + (args.name ? 'Hello ' + state.name : 'Who?') + '</p>'); ");
            var server = new ScreenServer(store, null);
            var request = new SolutionSettings { Page = "hello.html" };
            // The page's own globals have hidden names; the host hook hands the script its state.
            server.OnScriptAboutToLoad += (engine, loader, output) => engine
                .SetValue("write", new Action<string>(output.EnableEditor))
                .SetValue("state", request.WorkingStateData)
                .SetValue("args", request.RequestParams ?? new ExpandoObject());

            IScreenResponse page = server.GetPage(request);
            Assert.Equal("<p>Who?</p>", page.HTML);

            request.RequestParams = new ExpandoObject();
            ((IDictionary<string, object>)request.RequestParams)["name"] = "Ann";
            IScreenResponse done = server.DoAction(request);

            Assert.Equal("<p>Hello Ann</p>", done.HTML);
            Assert.Equal("Ann", ((IDictionary<string, object>)done.WorkingStateData)["name"]);
        }

        [Fact]
        public void TraitFilesStartingWithAByteOrderMarkMerge()
        {
            var store = new Store();
            store.Files["a.json"] = "\uFEFF{\"Root\":{\"Children\":[{\"Name\":\"net\"}]}}";
            store.Files["b.json"] = "\uFEFF{\"Root\":{\"Children\":[{\"Name\":\"ping\"}]}}";
            var helper = new ScreenServer.AlertScriptHelper { Result = new FileTree(), template = new ResourceOptions(), _loader = store };

            helper.MergeTraitsFromFile("a.json", null);
            helper.MergeTraitsFromFile("b.json", "net");

            Assert.Equal("ping", helper.Traits.Root["net\\ping"].Name);
        }
    }
}
