/*
 * Packs an IPv4 endpoint into a fixed-layout, marshalable struct. The struct holds its own
 * marshaled size in the first byte, a second byte fixed at 2, a two-byte port in network order,
 * four address bytes and eight zeroed bytes. HideDevice and JoinBookmark read the address and port
 * back out.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;

namespace CoreLib
{
    public struct DeviceTable : StoreToken
    {
        public DeviceTable(IPAddress address)
        {
            // aaz records the struct's own marshaled size, computed once in keywordsInitialized.
            aaz = (byte)DeviceTable.keywordsInitialized;
            currentData = 2;
            aba = new byte[2];
            abb = address.GetAddressBytes();
            logID = new byte[8];
        }

        public DeviceTable(IPEndPoint endPoint)
            : this(endPoint.Address)
        {
            // The port is stored in network byte order (high byte first); JoinBookmark reads
            // it back in reverse order.
            aba = new byte[] { (byte)(endPoint.Port >> 8), (byte)endPoint.Port };
        }

        /// <summary>
        /// Evaluated once per process from the MarshalAs layout (1 + 1 + 2 + 4 + 8 bytes), not from
        /// the managed array lengths.
        /// </summary>
        public static int keywordsInitialized = Marshal.SizeOf(typeof(DeviceTable));
        public IPAddress HideDevice()
        {
            return new IPAddress(abb);
        }
        /// <summary>
        /// The bytes are swapped before BitConverter reads them, which matches network order on a
        /// little-endian host. Example: port 8080 (0x1F90) is stored as {0x1F, 0x90}, copied as
        /// {0x90, 0x1F}, and read back as 0x1F90.
        /// </summary>
        public ushort JoinBookmark()
        {
            byte[] port = new byte[2];
            port[0] = aba[1];
            port[1] = aba[0];
            return BitConverter.ToUInt16(port, 0);
        }
        public byte aaz;
        public byte currentData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] aba;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] abb;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] logID;
    }
}
