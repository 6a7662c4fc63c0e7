namespace CoreLib
{
    internal sealed class WindowManager
    {
        internal static DatabaseSerializer HideDevice(object value)
        {
            return (DatabaseSerializer)value;
        }
    }
}
