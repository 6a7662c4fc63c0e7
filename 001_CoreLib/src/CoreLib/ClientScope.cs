using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace CoreLib
{
    /// <summary>
    /// Socket calls of the ICMP generator on managed sockets, which are known by their native
    /// handle. A failed call returns -1 (or a zero handle), as the C calls do.
    /// </summary>
    internal static class ClientScope
    {
        private static readonly ConcurrentDictionary<IntPtr, Socket> sockets = new ConcurrentDictionary<IntPtr, Socket>();

        public static IntPtr OpenSocket(AddressFamily family, SocketType type, ProtocolType protocol)
        {
            try
            {
                var socket = new Socket(family, type, protocol);
                sockets[socket.Handle] = socket;
                return socket.Handle;
            }
            catch (SocketException)
            {
                return IntPtr.Zero;
            }
        }

        public static IntPtr OpenIcmpSocket(SocketType type) => OpenSocket(AddressFamily.InterNetwork, type, ProtocolType.Icmp);

        public static IntPtr OpenIcmpv6Socket(SocketType type) => OpenSocket(AddressFamily.InterNetworkV6, type, ProtocolType.IcmpV6);

        public static void CloseSocket(IntPtr handle)
        {
            if (sockets.TryRemove(handle, out var socket))
                socket.Close();
        }

        public static int SendTo(IntPtr handle, byte[] packet, IPAddress address, AddressFamily family)
        {
            try
            {
                return sockets[handle].SendTo(packet, new IPEndPoint(address, 0));
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static int ReceiveFrom(IntPtr handle, AddressFamily family, byte[] buffer, out IPAddress address, out int port)
        {
            EndPoint from = new IPEndPoint(family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
            address = null;
            port = 0;
            try
            {
                int read = sockets[handle].ReceiveFrom(buffer, ref from);
                address = ((IPEndPoint)from).Address;
                return read;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static int SetSocketOption(IntPtr handle, SocketOptionLevel level, SocketOptionName name, ref int value, int size)
        {
            try
            {
                sockets[handle].SetSocketOption(level, name, value);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Offset of the ICMP header that carries our identifier in a raw IPv4 datagram: after the
        /// IP header in an echo reply, after the quoted IP header in an error reply.
        /// </summary>
        public static short IcmpHeaderOffset(NetworkFactory.BitmapType type) => (short)(type == NetworkFactory.BitmapType.keywordsInitialized ? 20 : 48);
    }

    /// <summary>
    /// Payload of an echo request: the cargo, cut or padded with zeros to the size.
    /// </summary>
    internal static class AssistantToken
    {
        public static byte[] JoinBookmark(int size, byte[] cargo)
        {
            var payload = new byte[Math.Max(size, 0)];
            if (cargo != null)
                Array.Copy(cargo, payload, Math.Min(cargo.Length, payload.Length));
            return payload;
        }
    }
}
