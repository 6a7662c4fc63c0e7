namespace Seldevel.ScriptedDOMPage
{
    /// <summary>
    /// Values of IMutationRecord.Type, which is a string.
    /// </summary>
    public static class MutationRecordType
    {
        public const string Attributes = "attributes";
        public const string ChildList = "childList";
        public const string CharacterData = "characterData";
    }
}
