using System;
using Jint;
using Jint.Parser;
using Jint.Runtime.Interop;

namespace CoreLib
{
	/// <summary>
	/// A Jint engine for templates, page scripts and scripted alert actions. Each exposed type is a
	/// global under its own name. Parse errors stay the engine's ParserException; when gi is set,
	/// the message also carries the generated line it names.
	/// </summary>
	public class ServerSet
	{
		public string EngineName;
		public Func<int, string> gi;

		public ServerSet(Action<Options> configure, Type[] exposedTypes, bool debug)
		{
			JintEngine = new Engine(options => { options.DebugMode(debug); configure?.Invoke(options); });
			foreach (Type type in exposedTypes ?? new Type[0])
				JintEngine.SetValue(type.Name, TypeReference.CreateTypeReference(JintEngine, type));
		}

		public Engine JintEngine { get; }

		public void CopyPage(string script)
		{
			try
			{
				JintEngine.Execute(script, new ParserOptions { Source = EngineName });
			}
			catch (ParserException e) when (gi != null)
			{
				throw new ParserException(e.Message + Environment.NewLine + gi(e.LineNumber)) { LineNumber = e.LineNumber, Column = e.Column, Description = e.Description, Index = e.Index, Source = e.Source };
			}
		}

		public void HideDevice(string name, object value) => JintEngine.SetValue(name, value);

		public ServerSet Var(string name, object value)
		{
			HideDevice(name, value);
			return this;
		}

		/// <summary>Calls a global script function; undefined and null give null.</summary>
		public object Execute(string functionName, params object[] args) => JintEngine.Invoke(functionName, args).ToObject();
	}
}
