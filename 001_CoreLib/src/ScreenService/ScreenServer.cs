/*
 * Serves screen pages by running a page script with named arguments and collecting the HTML,
 * settings and traits into a response tree. GetPage builds a per-request helper and fills an
 * argument dictionary from the registered add-ins and the request. It then loads the script
 * through the resource loader and hands everything to a template to render. The helper's methods
 * travel as callbacks, so the script can set settings and merge traits while it runs. DoAction
 * follows the same path.
 */
using CoreLib;
using MetaUI;
using Newtonsoft.Json;
using Remoting;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using Seldevel.PacketGenerator;

namespace ScreenService
{
	public class ScreenServer: RemotableService,IScreenService
	{
		/// <summary>
		/// Per-request state shared by GetPage and the script callbacks; every callback
		/// dereferences Result and template, and file merges also use _loader, so these must be
		/// assigned before rendering.
		/// </summary>
		protected internal class AlertScriptHelper
		{

			protected internal FileTree Result;
			protected internal bool MetaDataSet;
			protected internal RegistrySite _loader;
			protected internal string pageName;
			protected internal ResourceOptions template;
			protected internal IScreenRequest request;
			protected internal TraitTree Traits;

			public AlertScriptHelper()
			{

			}

			public void SetMetaData(object data)
			{
				// A null argument falls back to the shared default settings. Either way, the
				// chosen settings are published to the template under a fixed key before
				// MetaDataSet is set.
				if (data == null)
				{
					Result.EditableSettings = EmulatorList.keywordsInitialized;
				}
				else
				{
					Result.EditableSettings = new MetaSettings(data);
				}

				template.keywordsInitialized.HideDevice(StreamEventArgs.HideDevice(1261), Result.EditableSettings);

				MetaDataSet = true;
			}

			public void MergeTraitsFromFile(string Filename, string mergePath)
			{
				string traitStr = _loader.ExtractMethod(Filename);

				MergeTraitsFromString(traitStr, mergePath);
			}

			public void MergeTraitsFromString(string traitStr, string mergePath)
			{
				// Strips byte-order marks and zero-width spaces from both ends, so the parser
				// starts at the JSON itself.
				traitStr = traitStr.Trim(new char[] { '\uFEFF', '\u200B' });

				// The first call installs the parsed tree as the base. Each later call parses its
				// text separately and merges it into the base, at the node named by mergePath or
				// at a default node when mergePath is empty.
				if (Traits == null)
				{
					Traits = JsonConvert.DeserializeObject<TraitTree>(traitStr);
					Traits.Settings = Result.EditableSettings;
				}
				else
				{
					Trait target = StubHelper.keywordsInitialized;

					if (!string.IsNullOrEmpty(mergePath))
					{
						target = Traits.Root[mergePath];
					}

					TraitTree incoming = JsonConvert.DeserializeObject<TraitTree>(traitStr);
					incoming.Settings = Result.EditableSettings;
					Traits.MergeTraits(incoming, target, false);
				}

				template.keywordsInitialized.HideDevice(StreamEventArgs.HideDevice(1143), Traits.Root);
			}

		}   //AlertScriptHelper.

		public event PathList OnScriptAboutToLoad;

		public Dictionary<string, object> ScriptAddins = new Dictionary<string, object>();
		public Dictionary<string, Func<object>> ScriptAddinSetters = new Dictionary<string, Func<object>>();



		private RegistrySite _loader;

		public ScreenServer(RegistrySite loader, IServerTransport transport) : base (transport, StreamEventArgs.HideDevice(1459), true)
        {
			_loader = loader;
		}

		public RegistrySite ResourceLoader
		{
			get
			{
				return _loader;
			}
		}

		/// <summary>
		/// Are we running in debug mode.
		/// </summary>
		public Boolean DebugEnabled
        {
			get;
			set;
        }

		public IScreenResponse DoAction(IScreenRequest request)
		{
			return GetPage(request);
		}

		public IScreenResponse GetPage(IScreenRequest request)
		{
			FileTree fullTree = new FileTree();
			AlertScriptHelper helper = new AlertScriptHelper();

			helper.Result = fullTree;
			helper.request = request;

			helper.MetaDataSet = false;

			helper.pageName = Path.GetFileNameWithoutExtension(request.Page);
			helper._loader = _loader;

			var args = new Dictionary<string, object>();

			// Add throws ArgumentException on a repeated key, so an add-in name that matches
			// another add-in or a fixed key below fails the whole request. Setters run once per
			// request, so their values are fresh for each page.
			ScriptAddins.ToList().ForEach(x => args.Add(x.Key, x.Value));
			ScriptAddinSetters.ToList().ForEach(x => args.Add(x.Key, x.Value.Invoke()));

			args.Add(StreamEventArgs.HideDevice(1143), helper.Traits == null? null: helper.Traits.Root);
			args.Add(StreamEventArgs.HideDevice(1156), (Action<string, string>)helper.MergeTraitsFromFile);
			args.Add(StreamEventArgs.HideDevice(1195), (Action<string, string>)helper.MergeTraitsFromString);
			args.Add(StreamEventArgs.HideDevice(1238), (Action<object>)helper.SetMetaData);
			args.Add(StreamEventArgs.HideDevice(1261), request.EditableSettings);
			args.Add(StreamEventArgs.HideDevice(1278), request.WorkingStateData);
			args.Add(StreamEventArgs.HideDevice(1303), request.WorkingStateData);
			args.Add(StreamEventArgs.HideDevice(1312), request.RequestParams ?? new ExpandoObject());
			args.Add(StreamEventArgs.HideDevice(1325), PluginInvoker.GeneratorInfos);

			if (!request.ForAlerts)
            {
				var networkInterface = new List<StubAttribute>()
				{
					NetworkInterfaceData.AutomaticNetworkInterface
				};

				networkInterface.AddRange(PartitionSerializer.ExtractEditor(ex => { }));

				args.Add(StreamEventArgs.HideDevice(1348), networkInterface);
			}

			helper.template = new ResourceOptions(DebugEnabled);

			// A page without an extension is treated as a folder and gets a fixed file name
			// appended; a null page becomes that file name alone.
			if (string.IsNullOrEmpty(Path.GetExtension(request.Page ?? "")))
			{
				request.Page = Path.Combine(request.Page ?? "", StreamEventArgs.HideDevice(1383));
			}

			var method = _loader.ExtractMethod(request.Page);

			if (OnScriptAboutToLoad != null)
			{
				OnScriptAboutToLoad(helper.template.keywordsInitialized.JintEngine, _loader, helper.template.HideDevice);
			}

			fullTree.HTML = helper.template.OrderStub(request.Page, method, args, _loader);
			fullTree.WorkingStateData = request.WorkingStateData;

			// Output of zero or one character counts as no page, and the request is retried with a
			// fixed fallback page name.
			if (string.IsNullOrEmpty(fullTree.HTML) || (fullTree.HTML.Length <= 1))
            {
				request.Page = StreamEventArgs.HideDevice(1406);
				return GetPage(request);
            }

			// If the script never set metadata, the request's own settings are returned with the
			// current traits serialized. Without request settings, SetMetaData takes its null
			// branch and the defaults are used.
			if (!helper.MetaDataSet)
			{
				if (request.EditableSettings != null)
				{
					fullTree.EditableSettings = request.EditableSettings;
					fullTree.SerializedTraits = JsonConvert.SerializeObject(helper.Traits);
					helper.MetaDataSet = true;
				}
				else
				{
					helper.SetMetaData(request.EditableSettings);
				}
			}

			return fullTree;
		}

		public string GetStringResource(string resource)
		{
			return _loader.ExtractMethod(resource);
		}
        public byte[] GetBinaryResource(string resource)
        {
            return _loader.LoadPackage(resource);
        }
    }
}
