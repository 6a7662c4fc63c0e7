namespace CoreLib
{
    internal sealed class ClientType
    {
        internal static byte[] HideDevice(int length)
        {
            return new byte[length];
        }
    }
}
