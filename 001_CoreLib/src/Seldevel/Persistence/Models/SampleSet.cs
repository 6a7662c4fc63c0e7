namespace Seldevel.Persistence.Models
{
    /// <summary>
    /// Column names of the SampleSets table, as OptionsTable queries it.
    /// </summary>
    public static class SampleSet
    {
        public const string DateTimeOffsetColumn = "DateTimeOffset";
        public const string SessionColumn = "Session";
    }
}
