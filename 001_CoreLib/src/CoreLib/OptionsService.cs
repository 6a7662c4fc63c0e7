/*
 * Builds an HTML page listing open-source licences and lets each entry's text be expanded or
 * collapsed. The licences are loaded once, lazily, from resource entries, and each entry is split
 * into name, type, link and body, checked, numbered and sorted by product name. HideDevice gets a
 * template from the caller's factory by passing it the CSS string, renders HTML from a resource
 * key with the licence array, and installs a script engine with a callback. That callback toggles
 * a class on the clicked element and fills or clears the content element, and the template is then
 * given the HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AngleSharp.Dom.Html;
using Utils;
using Seldevel.ViewModel;

namespace CoreLib
{
	public class OptionsService
	{
		public const int keywordsInitialized = 580;
		public const int currentData = 650;
		/// <summary>
		/// This instance initializer reads the static Lazy, so creating the first OptionsService
		/// runs JoinBookmark; any exception it throws surfaces here, and Lazy caches that exception
		/// for later reads.
		/// </summary>
		public OpenSourceProductLicense[] Licences = _licences.Value;
		public static readonly BuilderConverter SvgClose = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(2104), 1f);

		private static Lazy<OpenSourceProductLicense[]> _licences = new Lazy<OpenSourceProductLicense[]>(JoinBookmark);
		private static Lazy<string> _mdCss = new Lazy<string>(() => ScreenResources.Resources.GetString(StreamEventArgs.HideDevice(76252), true));

		public static string MasterCss => _mdCss.Value;
		/// <summary>
		/// This is a factory to create a template from a MD CSS string
		/// </summary>
		public delegate DiskSettings EmulatorEventArgs(string masterCss);

		public void HideDevice(EmulatorEventArgs templateFactory)
		{
			var template = templateFactory(_mdCss.Value);
			string key = StreamEventArgs.HideDevice(1892);
			string currentCulture = ScreenResources.Resources.GetString(key, true);
			var results = new Dictionary<String, Object>
			{
				{StreamEventArgs.HideDevice(1945), Licences}
			};
			var processor = new ResourceOptions(false);
			var html = processor.OrderStub(key, currentCulture, results, new AspectType());

			template.JSEngine = new ServerSet(null,
				new[]
				{
					Type.GetTypeFromHandle(DialogResolver.HideDevice()),
					Type.GetTypeFromHandle(DriveHelper.HideDevice()),
					Type.GetTypeFromHandle(RegistrySerializer.HideDevice()),
					Type.GetTypeFromHandle(SymbolEventArgs.HideDevice())
				},
				false
			);
			template.JSEngine.HideDevice(StreamEventArgs.HideDevice(1962), new Action<string, IHtmlElement, IHtmlElement>((id, toggle, content) =>
			{
				if (toggle.ClassList.Contains(StreamEventArgs.HideDevice(76239)))
				{
					toggle.ClassList.Remove(StreamEventArgs.HideDevice(76239));
					// First throws if no licence has this id; ids are the sequence numbers "1",
					// "2" and so on, assigned before sorting, so they do not follow the array's
					// final order.
					content.TextContent = Licences.First(l => MemoryAttribute.HideDevice(l.ID, id)).LicenseContent;
				}
				else
				{
					toggle.ClassList.Add(StreamEventArgs.HideDevice(76239));
					content.TextContent = "";
				}
				template.SearchStore();
			}));
			template.HideDevice(html);
		}

		private static OpenSourceProductLicense[] JoinBookmark()
		{
			var resourceNames = ScreenResources.Resources.GetResourceEntries(StreamEventArgs.HideDevice(1989));
			var mdLicences = new List<OpenSourceProductLicense>();
			int c = 0;
			foreach (var resourceName in resourceNames)
			{
				string content = ScreenResources.Resources.GetString(resourceName, true);
				// Splitting into at most four pieces keeps the licence body whole, newlines
				// included, and skips blank lines between the header lines; with fewer than four
				// non-empty pieces, tokens[3] throws.
				var tokens = content.Split(new[] { '\n' }, 4, StringSplitOptions.RemoveEmptyEntries);
				var md = new OpenSourceProductLicense
				{
					ID = (++c).ToString(),
					ProductName = tokens[0],
					LicenseType = tokens[1],
					LicenseLink = tokens[2],
					LicenseContent = tokens[3],
				};
				// The link must be an absolute URI whose scheme starts with the resource string;
				// one bad link throws and aborts the whole load.
				if (Uri.TryCreate(md.LicenseLink, UriKind.Absolute, out Uri uri)
				        && uri.Scheme.StartsWith(StreamEventArgs.HideDevice(2028), StringComparison.InvariantCultureIgnoreCase)
				   )
				{
					//ok
				}
				else
				{
					throw new Exception(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(2037), md.LicenseLink));
				}
				mdLicences.Add(md);
			}
			return mdLicences.OrderBy(l => l.ProductName).ToArray();
		}

		private class AspectType : RegistrySite
		{
			public override byte[] UnregisterServer(string keywordsInitialized )
			{
				return null;
			}
		}
	}
}
