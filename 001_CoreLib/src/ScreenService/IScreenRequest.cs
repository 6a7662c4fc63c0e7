/*
 * Request passed to IScreenService: a page name plus editable settings, working state and request
 * parameters, with each of the last three carried as a serialized string under Member numbers 1 to
 * 4.
 */
namespace ScreenService
{
    using System.Dynamic;
    using MetaUI;
    using Remoting;

    [Contract(1)]
    public interface IScreenRequest
    {
        [Member(1)]
        string Page { get; set; }

        [Member(2)]
        string SerializedEditableSettings { get; set; }
        /// <summary>
        /// This is the object form of the settings, and unlike the string property above it carries
        /// no Member number.
        /// </summary>
        MetaSettings EditableSettings { get; set; }

        [Member(3)]
        string SerializedWorkingStateData { get; set; }
        ExpandoObject WorkingStateData { get; }

        [Member(4)]
        string SerializedRequestParams { get; set; }
        ExpandoObject RequestParams { get; }

        [BeforeSerialize]
        void BeforeSerialize();

        [AfterDeserialize]
        void AfterDeserialize();

        bool ForAlerts { get; }
    }
}
