using System.Collections.Generic;
using System.Text;

namespace CoreLib
{
	/// <summary>
	/// Where templates, includes and page resources come from. Subclasses give the raw bytes of a
	/// named resource, null when there is none.
	/// </summary>
	public abstract class RegistrySite
	{
		public abstract byte[] UnregisterServer(string name);

		/// <summary>The resource as UTF-8 text, null when missing.</summary>
		public string ExtractMethod(string name)
		{
			byte[] bytes = UnregisterServer(name);
			return bytes == null ? null : Encoding.UTF8.GetString(bytes);
		}

		public byte[] LoadPackage(string name) => UnregisterServer(name);

		/// <summary>Told of every script made from a template, with its source map.</summary>
		public virtual void HideDevice(string name, List<ContextContext> sourceMap, string script)
		{
		}
	}
}
