/*
 * Reply returned by IScreenService's GetPage and DoAction: HTML, serialized traits, editable
 * settings and working state, with each string tagged by a Member number.
 */
namespace ScreenService
{
    using System.Dynamic;
    using MetaUI;
    using Remoting;

    [Contract(1)]
    public interface IScreenResponse
    {
        [Member(1)]
        string HTML { get; set; }
                
        [Member(2)]
        string SerializedTraits { get; set; }

        [Member(4)]
        string SerializedEditableSettings { get; set; }
        /// <summary>
        /// Object forms like this carry no Member attribute; only the Serialized string properties
        /// do.
        /// </summary>
        MetaSettings EditableSettings { get; set; }

        [Member(5)]
        string SerializedWorkingStateData { get; set; }
        ExpandoObject WorkingStateData { get; }

        [BeforeSerialize]
        void BeforeSerialize();

        [AfterDeserialize]
        void AfterDeserialize();
    }
}
