/*
 * Maps a socket address family to a MemoryList value: IPv6 gives logID, IPv4 gives currentData,
 * and any other family gives keywordsInitialized.
 */
namespace CoreLib
{
    using System.Net.Sockets;

    public class XmlFileHelper
    {
        public static MemoryList HideDevice(AddressFamily networkProtocol)
        {
            if (networkProtocol == AddressFamily.InterNetworkV6)
                return MemoryList.logID;
            else if (networkProtocol == AddressFamily.InterNetwork)
                return MemoryList.currentData;
            else
                return MemoryList.keywordsInitialized;
        }
    }
}
