/*
 * Declares two members: one takes an IP address and a flag and returns strings, and the other
 * takes a string and returns addresses of the given AddressFamily.
 */
namespace CoreLib
{
    using System.Net;
    using System.Net.Sockets;

    public interface ToolbarList
    {
        string[] HideDevice(IPAddress device, bool state);

        IPAddress[] JoinBookmark(string network, AddressFamily family);
    }
}
