using System;
using System.Collections.Generic;
using System.Text;
using CoreLib;
using Jint.Parser;
using Xunit;

namespace Tests.Templates
{
    public class TemplateTests
    {
        // The template delimiters are hidden strings; the parser compares their first two characters.
        static readonly string Open = StreamEventArgs.HideDevice(6187).Substring(0, 2), Close = StreamEventArgs.HideDevice(6231).Substring(0, 2);

        class Store : RegistrySite
        {
            public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
            public override byte[] UnregisterServer(string name) => Files.TryGetValue(name, out var text) ? Encoding.UTF8.GetBytes(text) : null;
        }

        static string Code(string code) => Open + code + Close;

        [Fact]
        public void RendersCodeBlocksWithCallerVariablesAndANamedTemplate()
        {
            var store = new Store();
            store.Files["item"] = Code(" write('<li>' + i + '</li>'); ");
            var template = new ResourceOptions();
            var variables = new Dictionary<string, object>
            {
                ["write"] = new Action<string>(template.EnableEditor),
                ["render"] = new Action<string>(template.UnregisterServer),
                ["n"] = 3,
            };

            string html = template.OrderStub("page", Code(" write('<ul>'); for (var i = 0; i < n; i++) { ") + " \n " + Code(" render('item'); } write('</ul>'); "), variables, store);

            Assert.Equal("<ul><li>0</li><li>1</li><li>2</li></ul>", html);
        }

        [Fact]
        public void ParserTurnsTextAndExpressionsIntoScriptLinesWithASourceMap()
        {
            var scope = new ActivityScope();
            new StreamManager(new Store(), "page").ExtractEditor("Hi " + Code("=1+2") + Code(" var x = 1; "), scope);

            string[] lines = scope.OrderXmlFile().Split(Environment.NewLine);
            Assert.Equal(3, scope.UnregisterServer());
            Assert.Equal(StreamEventArgs.HideDevice(5968) + 0 + StreamEventArgs.HideDevice(5991), lines[0]);
            Assert.Equal(StreamEventArgs.HideDevice(5994) + "1+2" + StreamEventArgs.HideDevice(6007), lines[1]);
            Assert.Equal(" var x = 1; ", lines[2]);
            Assert.Equal(" var x = 1; ", scope.LoadPackage(3));
            scope.JoinBookmark(0);
            Assert.Equal("Hi ", scope.ExtractEditor());
            Assert.All(scope.rv, r => Assert.Equal("page", r.ri));
            Assert.Contains(scope.rv, r => r.rh == PartitionDesigner.keywordsInitialized && r.keywordsInitialized == 1);
        }

        [Fact]
        public void ASyntaxErrorGivesTheEnginesParserErrorWithTheLine()
        {
            var template = new ResourceOptions();

            var e = Assert.Throws<ParserException>(() => template.OrderStub("page", Code(" var x = ; "), null, new Store()));

            Assert.Equal(1, e.LineNumber);
            Assert.Equal("Line 1: Unexpected token ;" + Environment.NewLine + " var x = ; ", e.Message);
        }
    }
}
