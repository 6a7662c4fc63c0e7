namespace MetaUI
{
    /// <summary>
    /// Used in MetaSettingTimespan; defines how the timespan will be displayed (represented)
    /// </summary>
    public enum DisplayFormat
    {
        /// <summary>
        /// Default, auto-detects what format is needed and displays that.
        /// </summary>
        NotSpecified,

        /// <summary>
        /// Converts the timespan value to (an int) milliseconds and displays it as such.
        /// </summary>
        Milliseconds,

        /// <summary>
        /// Represents the value in a colon delimited time format. E.G. 00:10 for 10 seconds and 12:32:00 for a timespan of 12h + 32m
        /// </summary>
        DisplayTime
    }
}
