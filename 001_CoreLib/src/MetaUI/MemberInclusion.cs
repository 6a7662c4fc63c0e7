namespace MetaUI
{
    /// <summary>
    /// Used to define how to handle including items in the MetaSettingList Items property. The item must implement INotifyPropertyChanged to include fields that are properties as well as providing constructors as specified in the field's description.
    /// </summary>
    public enum MemberInclusion
    {
        /// <summary>
        /// Zero-valued, so an unset MemberInclusion defaults to OptIn.
        /// </summary>
        OptIn,
        /// <summary>
        /// Value 1; keep the order, since the members carry implicit numbers.
        /// </summary>
        OptOut
    }
}
