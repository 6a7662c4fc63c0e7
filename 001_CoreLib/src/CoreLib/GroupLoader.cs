namespace CoreLib
{
    internal sealed class GroupLoader
    {
        /// <summary>
        /// Casts an object to FunctionStack; mismatched objects throw InvalidCastException at the
        /// cast.
        /// </summary>
        internal static FunctionStack HideDevice(object value)
        {
            return (FunctionStack)value;
        }
    }
}
