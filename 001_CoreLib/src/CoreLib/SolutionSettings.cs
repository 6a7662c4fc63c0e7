/*
 * Request object for the screen service. It carries a page name plus three pieces of loosely typed
 * state: editable settings, working state data and request parameters. Each piece exists twice, as
 * a live object and as a serialized string. BeforeSerialize copies the objects into the strings
 * before sending, and AfterDeserialize rebuilds the objects after receiving. Skipping either call
 * leaves the other side with stale or empty fields.
 */
using MetaUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Remoting;
using ScreenService;
using System.Dynamic;

namespace CoreLib
{
    [ConstructClass(ConstructType.Destructor)]
    public class SolutionSettings : IScreenRequest
    {
		private string _page;
		private string _serializedEditableSettings;
		private MetaSettings _editableSettings;
		private string _serializedWorkingStateData;
		private string _serializedRequestParams;
		private ExpandoObject _requestParams;
		/// <summary>
		/// Starts as an empty object, so WorkingStateData is non-null on a new instance even when
		/// nothing is restored; the other two live objects start null.
		/// </summary>
		private ExpandoObject _workingStateData = new ExpandoObject();

        public SolutionSettings()
        {
        }

        /// <summary>
        /// Gets or sets the page to be served provided its name.
        /// </summary>
        public string Page
        { 
            get 
            {
                return _page; 
            } 
            set 
            {
				_page = value; 
            } 
        }

        public string SerializedEditableSettings 
        { 
            get 
            {
                return _serializedEditableSettings; 
            }
            set {
				_serializedEditableSettings = value; 
            } 
        }

        public MetaSettings EditableSettings 
        { 
            get 
            {
                return _editableSettings; 
            } 
            set
            {
				_editableSettings = value; 
            } 
        }

        public string SerializedWorkingStateData 
        { 
            get 
            {
                return _serializedWorkingStateData; 
            } 
            set 
            {
				_serializedWorkingStateData = value; 
            }
        }

        public ExpandoObject WorkingStateData 
        { 
            get 
            {
                return _workingStateData; 
            } 
            set 
            {
				_workingStateData = value; 
            } 
        }

        public string SerializedRequestParams 
        { 
            get 
            {
                return _serializedRequestParams; 
            } 
            set 
            {
				_serializedRequestParams = value; 
            }
        }

        public ExpandoObject RequestParams 
        { 
            get 
            {
                return _requestParams; 
            } 
            set 
            {
				_requestParams = value; 
            }
        }

        public bool ForAlerts
        { 
            get 
            {
                // Throws NullReferenceException when Page is null, so a page must be set before
                // this is read.
                return Page.Contains(StreamEventArgs.HideDevice(1028));
            }
        }

        public void BeforeSerialize()
        {
            if (WorkingStateData != null)
            {
                // ExpandoObjectConverter makes Json.NET write the dynamic members as a plain JSON
                // object; for example, a member Count set to 3 becomes {"Count":3}.
                SerializedWorkingStateData = JsonConvert.SerializeObject(WorkingStateData, new ExpandoObjectConverter());
            }
            else
            {
                // An empty string stands for a missing object, and AfterDeserialize treats it as
                // nothing to restore.
                SerializedWorkingStateData = string.Empty;
            }

            if (RequestParams != null)
            {
                SerializedRequestParams = JsonConvert.SerializeObject(RequestParams, new ExpandoObjectConverter());
            }
            else
            {
                SerializedRequestParams = string.Empty;
            }

            if (EditableSettings != null)
            {
                SerializedEditableSettings = EditableSettings.Serialize(false);
            }
            else
            {
                SerializedEditableSettings = string.Empty;
            }
        }

        public void AfterDeserialize()
        {
            if (!string.IsNullOrEmpty(SerializedWorkingStateData))
            {
                // An empty string leaves the current object in place. A null RequestParams
                // therefore comes back as null, while WorkingStateData keeps its default empty
                // object.
                WorkingStateData = JsonConvert.DeserializeObject<ExpandoObject>(SerializedWorkingStateData, new ExpandoObjectConverter());
            }

            if (!string.IsNullOrEmpty(SerializedRequestParams))
            {
                RequestParams = JsonConvert.DeserializeObject<ExpandoObject>(SerializedRequestParams, new ExpandoObjectConverter());
            }

            if (!string.IsNullOrEmpty(SerializedEditableSettings))
            {
                EditableSettings = MetaSettings.Deserialize(SerializedEditableSettings);
            }
            else
            {
                // Unlike the other two objects, the settings always end up non-null, because an
                // empty string produces a fresh MetaSettings.
                EditableSettings = new MetaSettings();
            }
        }
    }
}
