namespace MetaUI
{
    /// <summary>
    /// Defines the type for a MetaSetting. The client uses this to save/serialize calls.
    /// </summary>
    public enum MetaSettingType
    {
        /// <summary>
        /// Implicit numbering starts at 0; inserting a member shifts every later value and breaks
        /// stored or sent numbers.
        /// </summary>
        None,
        String,
        Bool,
        Int16,
        Int32,
        Int64,
        UInt16,
        UInt32,
        UInt64,
        Float,
        Double,
        Decimal,
        DateTime,
        Timespan,
        /// <summary>
        /// List is 14 and the last value; append new types after it to keep earlier numbers stable.
        /// </summary>
        List
    }
}
