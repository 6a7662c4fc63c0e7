// Stand-in for the Mustache template library (the mustache-sharp API): FormatCompiler compiles a
// template into a Generator that renders it over an object. Written from the callers in CoreLib:
// {{Key.Path}}, {{Key,align:format}}, {{#if X}}..{{#else}}..{{/if}}, {{#each X}}..{{this}}..{{/each}},
// inline tags with single-quoted parameters ({{#attach_data '...'}}), no HTML escaping, and the
// KeyFound hook that may replace each value before it is written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Mustache
{
	public class FormatCompiler
	{
		private readonly List<InlineTagDefinition> tags = new List<InlineTagDefinition>();

		/// <summary>When true (the default), newlines are removed from the template's literal text.</summary>
		public bool RemoveNewLines { get; set; } = true;

		/// <summary>Adds an inline tag; its name is a regular expression matched against the whole tag word.</summary>
		public void RegisterTag(InlineTagDefinition definition, bool isTopLevel) => tags.Add(definition);

		public Generator Compile(string format)
		{
			var generator = new Generator();
			// Each open block is a frame: its name, the node list new nodes go to, and an #if's else list.
			var stack = new Stack<(string Name, List<Action<Scope, TextWriter>> Nodes, List<Action<Scope, TextWriter>> Else)>();
			var nodes = generator.Nodes;
			int pos = 0;
			while (pos < format.Length)
			{
				int start = format.IndexOf("{{", pos, StringComparison.Ordinal);
				AddText(nodes, format.Substring(pos, (start < 0 ? format.Length : start) - pos));
				if (start < 0) break;
				int end = FindTagEnd(format, start + 2);
				string body = format.Substring(start + 2, end - start - 2).Trim();
				pos = end + 2;
				if (body.StartsWith("/"))
				{
					string name = body.Substring(1).Trim();
					if (stack.Count == 0 || stack.Peek().Name != name) throw new FormatException("Unexpected closing tag {{/" + name + "}} at " + start);
					stack.Pop();
					nodes = stack.Count > 0 ? stack.Peek().Nodes : generator.Nodes;
				}
				else if (body.StartsWith("#"))
				{
					var words = Regex.Matches(body.Substring(1), @"'[^']*'|""[^""]*""|\S+").Select(m => m.Value).ToList();
					string name = words.Count > 0 ? words[0] : "";
					var args = words.Skip(1).ToList();
					if (name == "if" || name == "each")
					{
						string key = args.FirstOrDefault() ?? throw new FormatException("{{#" + name + "}} needs a key at " + start);
						var inner = new List<Action<Scope, TextWriter>>();
						var other = new List<Action<Scope, TextWriter>>();
						if (name == "if")
							nodes.Add((scope, w) => Run(IsTrue(scope.Find(key)) ? inner : other, scope, w));
						else
							nodes.Add((scope, w) => {
								if (scope.Find(key) is IEnumerable items)
									foreach (var item in items) Run(inner, new Scope(item, scope), w);
							});
						stack.Push((name, inner, name == "if" ? other : null));
						nodes = inner;
					}
					else if (name == "else")
					{
						if (stack.Count == 0 || stack.Peek().Else == null) throw new FormatException("{{#else}} outside {{#if}} at " + start);
						nodes = stack.Pop().Else;
						stack.Push(("if", nodes, null));
					}
					else
					{
						var tag = tags.FirstOrDefault(t => Regex.IsMatch(name, "^(?:" + t.Name + ")$"))
							?? throw new FormatException("Unknown tag {{#" + name + "}} at " + start);
						nodes.Add((scope, w) => tag.Render(w, args, scope));
					}
				}
				else
				{
					// key[,alignment][:format]; the format runs to the end and may hold braces.
					var m = Regex.Match(body, @"^(?<key>[^,:]+)(?:,(?<align>[-+]?\d+))?(?::(?<format>.*))?$", RegexOptions.Singleline);
					if (!m.Success) throw new FormatException("Bad key {{" + body + "}} at " + start);
					string key = m.Groups["key"].Value.Trim(), fmt = m.Groups["format"].Success ? m.Groups["format"].Value : null;
					int align = m.Groups["align"].Success ? int.Parse(m.Groups["align"].Value) : 0;
					nodes.Add((scope, w) => w.Write(generator.Format(key, scope.Find(key), align, fmt)));
				}
			}
			if (stack.Count > 0) throw new FormatException("Unclosed {{#" + stack.Peek().Name + "}}");
			return generator;
		}

		private void AddText(List<Action<Scope, TextWriter>> nodes, string text)
		{
			if (RemoveNewLines) text = text.Replace(Environment.NewLine, "");
			if (text.Length > 0) nodes.Add((scope, w) => w.Write(text));
		}

		/// <summary>Index of the "}}" closing the tag body that starts at from: braces nest, quoted text is skipped.</summary>
		private static int FindTagEnd(string format, int from)
		{
			int depth = 0;
			char quote = '\0';
			for (int i = from; i < format.Length; i++)
			{
				char c = format[i];
				if (quote != '\0') { if (c == quote) quote = '\0'; }
				else if (c == '\'' || c == '"') quote = c;
				else if (c == '{') depth++;
				else if (c == '}' && depth > 0) depth--;
				else if (c == '}' && i + 1 < format.Length && format[i + 1] == '}') return i;
			}
			throw new FormatException("Unclosed tag at " + (from - 2));
		}

		private static bool IsTrue(object value) => value switch
		{
			null => false,
			bool b => b,
			string s => s.Length > 0,
			IEnumerable e => e.GetEnumerator().MoveNext(),
			_ => true,
		};

		internal static void Run(List<Action<Scope, TextWriter>> nodes, Scope scope, TextWriter writer)
		{
			foreach (var node in nodes) node(scope, writer);
		}
	}

	public class Generator
	{
		internal readonly List<Action<Scope, TextWriter>> Nodes = new List<Action<Scope, TextWriter>>();

		/// <summary>Raised for every {{key}} found while rendering; the handler may change Substitute.</summary>
		public event EventHandler<KeyFoundEventArgs> KeyFound;

		public string Render(object source)
		{
			var writer = new StringWriter(CultureInfo.CurrentCulture);
			FormatCompiler.Run(Nodes, new Scope(source, null), writer);
			return writer.ToString();
		}

		internal string Format(string key, object value, int align, string format)
		{
			if (KeyFound != null)
			{
				var e = new KeyFoundEventArgs(key, value);
				KeyFound(this, e);
				value = e.Substitute;
			}
			// Only IFormattable values take the format, so a format that String.Format would reject
			// (one holding braces) cannot fail the render.
			string text = format != null && value is IFormattable f ? f.ToString(format, CultureInfo.CurrentCulture) : value?.ToString() ?? "";
			return align < 0 ? text.PadRight(-align) : text.PadLeft(align);
		}
	}

	public class KeyFoundEventArgs : EventArgs
	{
		public KeyFoundEventArgs(string key, object value) { Key = key; Substitute = value; }
		public string Key { get; }
		public object Substitute { get; set; }
	}

	/// <summary>One level of the data being rendered: the source object and the scope around it.</summary>
	public class Scope
	{
		private readonly object source;
		private readonly Scope parent;

		internal Scope(object source, Scope parent) { this.source = source; this.parent = parent; }

		/// <summary>Resolves "this" or a dotted path; the first name is looked for up the scope chain.</summary>
		internal object Find(string path)
		{
			if (path == "this") return source;
			var names = path.Split('.');
			for (var scope = this; scope != null; scope = scope.parent)
			{
				if (!TryMember(scope.source, names[0], out object value)) continue;
				foreach (var name in names.Skip(1))
					if (!TryMember(value, name, out value)) throw new KeyNotFoundException("The key '" + path + "' could not be found.");
				return value;
			}
			throw new KeyNotFoundException("The key '" + path + "' could not be found.");
		}

		private static bool TryMember(object source, string name, out object value)
		{
			value = null;
			if (source == null) return false;
			if (name == "this") { value = source; return true; }
			if (source is IDictionary dict)
			{
				if (!dict.Contains(name)) return false;
				value = dict[name];
				return true;
			}
			var type = source.GetType();
			var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
			if (property != null && property.GetIndexParameters().Length == 0) { value = property.GetValue(source); return true; }
			var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
			if (field != null) { value = field.GetValue(source); return true; }
			return false;
		}
	}

	public class TagParameter
	{
		public TagParameter(string name) { Name = name; }
		public string Name { get; }
		public bool IsRequired { get; set; }
		public object DefaultValue { get; set; }
	}

	/// <summary>A tag with no closing tag whose text comes from GetText.</summary>
	public abstract class InlineTagDefinition
	{
		protected InlineTagDefinition(string tagName) { Name = tagName; }

		internal string Name { get; }

		protected virtual IEnumerable<TagParameter> GetParameters() => Enumerable.Empty<TagParameter>();

		public abstract void GetText(TextWriter writer, Dictionary<string, object> arguments, Scope context);

		/// <summary>Binds the tag's words to its parameters in order: quoted words are literals, others are keys.</summary>
		internal void Render(TextWriter writer, List<string> words, Scope scope)
		{
			var arguments = new Dictionary<string, object>();
			int i = 0;
			foreach (var parameter in GetParameters())
			{
				if (i < words.Count)
				{
					string word = words[i++];
					arguments[parameter.Name] = word.Length > 1 && (word[0] == '\'' || word[0] == '"') ? word.Substring(1, word.Length - 2) : scope.Find(word);
				}
				else if (parameter.IsRequired) throw new FormatException("Tag parameter '" + parameter.Name + "' is missing.");
				else arguments[parameter.Name] = parameter.DefaultValue;
			}
			GetText(writer, arguments, scope);
		}
	}
}
