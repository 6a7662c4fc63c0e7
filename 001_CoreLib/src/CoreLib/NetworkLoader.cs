namespace CoreLib
{
    internal sealed class NetworkLoader
    {
        internal static long? HideDevice(object value)
        {
            return value as long?;
        }
    }
}
