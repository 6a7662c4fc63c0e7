namespace CoreLib
{
    internal sealed class FunctionToken
    {
        /// <summary>
        /// Casts an object to AssemblyHelper; an object of another type throws
        /// InvalidCastException.
        /// </summary>
        internal static AssemblyHelper HideDevice(object value)
        {
            return (AssemblyHelper)value;
        }
    }
}
