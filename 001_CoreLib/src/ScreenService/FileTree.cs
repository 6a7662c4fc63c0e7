namespace ScreenService
{
    using System.Dynamic;
    using MetaUI;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Remoting;

    /// <summary>
    /// The screen service's answer: the rendered page, its traits, settings and working state.
    /// </summary>
    [ConstructClass(ConstructType.Destructor)]
    public class FileTree : IScreenResponse
    {
        public string HTML { get; set; }
        public string SerializedTraits { get; set; }
        public string SerializedEditableSettings { get; set; }
        public MetaSettings EditableSettings { get; set; }
        public string SerializedWorkingStateData { get; set; }
        public ExpandoObject WorkingStateData { get; set; }

        public void BeforeSerialize()
        {
            SerializedWorkingStateData = WorkingStateData == null ? string.Empty : JsonConvert.SerializeObject(WorkingStateData, new ExpandoObjectConverter());
            SerializedEditableSettings = EditableSettings == null ? string.Empty : EditableSettings.Serialize(false);
        }

        public void AfterDeserialize()
        {
            if (!string.IsNullOrEmpty(SerializedWorkingStateData))
                WorkingStateData = JsonConvert.DeserializeObject<ExpandoObject>(SerializedWorkingStateData, new ExpandoObjectConverter());
            EditableSettings = string.IsNullOrEmpty(SerializedEditableSettings) ? new MetaSettings() : MetaSettings.Deserialize(SerializedEditableSettings);
        }
    }
}
