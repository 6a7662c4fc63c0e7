namespace CoreLib
{
    internal sealed class PcitureAttribute
    {
        /// <summary>
        /// Casts an object to PcitureFactory; mismatched types throw InvalidCastException.
        /// </summary>
        internal static PcitureFactory HideDevice(object value)
        {
            return (PcitureFactory)value;
        }
    }
}
