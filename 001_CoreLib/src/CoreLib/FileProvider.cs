namespace CoreLib
{
    using MagHubShared.Messaging.Messages.SentinelMessages;

    /// <summary>
    /// Returns the HostMessageData array's length as nuint; a null array throws
    /// NullReferenceException.
    /// </summary>
    internal sealed class FileProvider
    {
        internal static nuint HideDevice(HostMessageData[] items)
        {
            return (nuint)items.Length;
        }
    }
}
