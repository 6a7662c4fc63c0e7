namespace CoreLib
{
    internal sealed class MenuItemResolver
    {
        /// <summary>
        /// Casts an object to TemplateInvoker; mismatched types throw InvalidCastException.
        /// </summary>
        internal static TemplateInvoker HideDevice(object value)
        {
            return (TemplateInvoker)value;
        }
    }
}
