/*
 * Provides IPAddress helpers and IpMask, which models a network as address bytes, mask bytes and
 * their AND, the network. Compare masks a candidate address and checks it against that network,
 * and WireMask narrows the mask until another address fits. Parse accepts a prefix length, a
 * dotted mask, a bare address or "localhost"; the last gives an instance that matches any address.
 * ToString prints the address with a prefix length, or with the full mask when the mask is not
 * contiguous, and equality compares these strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Utils
{
    public static class IpAddressExtension
    {
        // Determining if the given IPAddress is null or an IPAddress.None
        public static bool IsNull(this IPAddress ipAddress) =>
            ipAddress?.Equals(IPAddress.None) ?? true;

        public static bool IsNotNull(this IPAddress ipAddress) =>
            !ipAddress.IsNull();

        public static System.Numerics.BigInteger ToBigInteger(this IPAddress ipAddress)
        {
            byte[] bytes = ipAddress.GetAddressBytes();
            Array.Reverse(bytes);
            Array.Resize(ref bytes, bytes.Length + 1); // Extra zero byte keeps the value positive

            var endpoint_IPAddress = new System.Numerics.BigInteger(bytes);
            if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) // IPv6 specific
                endpoint_IPAddress = System.Numerics.BigInteger.Divide(endpoint_IPAddress, uint.MaxValue);
            return endpoint_IPAddress;
        }

        public static bool IsIPv4(this IPAddress ipAddress) =>
            ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;

        public static bool Equals(this IPAddress ipAddress, IPAddress equalTo) =>
            equalTo == null ? false : ipAddress.Equals(equalTo);

        public static string ToStringSafe(this IPAddress ipAddress) 
        { 
            if (ipAddress.Equals(System.Net.IPAddress.None)) return "IPAddress.None";
            return ipAddress.ToString();
        }
    }

    public class IpMask
    {
        private const string ParseError = "Input cannot be parsed as an IP mask";

        private byte[] _address;
        private byte[] _mask;
        private byte[] _network;

        /// <summary>
        /// When set, the byte arrays stay null, Compare accepts everything and ToString prints
        /// "localhost".
        /// </summary>
        private bool _isLocalhost;

        /// <summary>
        /// Takes mask bytes as given, with no check that they are contiguous; Parse uses it for
        /// dotted masks.
        /// </summary>
        private IpMask(byte[] address, byte[] mask)
        {
            Initialize(address, mask);
        }

        public IpMask(IPAddress address, int power) : this(address.GetAddressBytes(), power)
        {
        }

        /// <summary>
        /// Power must be 0 to 8 times the byte count. Bits are set from the top: power 20 on 4
        /// bytes gives 0xFF, 0xFF, 0xF0, 0x00, i.e. 255.255.240.0.
        /// </summary>
        public IpMask(byte[] bytes, int power)
        {
            if (power > bytes.Length * 8)
                throw new ArgumentException(ParseError);
            if (power < 0)
                throw new ArgumentException(ParseError);

            byte[] array = new byte[bytes.Length];

            for (int i = 0; i < power; i++)
            {
                array[i / 8] |= (byte)(0x80 >> i % 8);
            }

            Initialize(bytes, array);
        }

        IpMask()
        {
            _isLocalhost = true;
        }

        private void Initialize(byte[] address, byte[] mask)
        {
            // The arrays are stored by reference, so a caller of the byte[] constructor who later
            // changes the array changes this mask.
            _address = address;
            _mask = mask;
            _network = And(_mask, _address);
        }

        public static IEnumerable<IPAddress> ToEnumerable(IPAddress mask, int hexCount)
        {
            var bits = new BitArray(mask.GetAddressBytes());

            // BitArray numbers bits from the low bit of the first byte, so the address's last
            // bits are the low bits of its last bytes.
            for (int current = 1; current <= hexCount; current++) // The last bits are cleared
                bits[bits.Length - 8 * ((current + 7) / 8) + (current - 1) % 8] = false;

            var mathPower = Math.Pow(2, hexCount); // Number of addresses to be generated

            var bytes = new byte[mask.GetAddressBytes().Length];
            bits.CopyTo(bytes, 0);

            //
            // Converting the bits to a number ...
            //

            bytes = bytes.Reverse().Concat(new byte[] { 0x00 }).ToArray(); // Trailing zero byte keeps the value positive

            var bigInt = new System.Numerics.BigInteger(bytes);
            for (int id = 0; id < mathPower; id++)
            {
                // ToByteArray is little-endian and may carry a sign byte, so the bytes are
                // reversed and leading zero bytes are stripped before building the address.
                var address = new IPAddress(bigInt.ToByteArray().Reverse().SkipWhile(b => b == 0x00).ToArray());
                bigInt += 1;

                yield return address;
            }
        }

        public bool Compare(IPAddress address)
        {
            if (_isLocalhost)
                return true;

            byte[] addressBytes = address.GetAddressBytes();

            if (addressBytes.Length != _address.Length)
                return false;

            var addressBits = And(_mask, addressBytes);

            return BytesEqual(_network, addressBits);
        }

        /// <summary>
        /// Narrows _mask in place wherever the address falls outside the current network, to the
        /// bits the network and the address share. It then rebuilds the network from the narrowed
        /// mask.
        /// </summary>
        public void WireMask(IPAddress address)
        {
            byte[] addressBytes = address.GetAddressBytes();

            if (addressBytes.Length != _address.Length)
                throw new Exception("Network Name Mismatched.");

            var materialAddressBits = And(_mask, addressBytes);
            for (int i = 0; i < materialAddressBits.Length; i++)
                if (materialAddressBits[i] != _network[i])
                    _mask[i] &= (byte)~(_network[i] ^ addressBytes[i]);
              
            // _address is left as it was; only the mask and the derived network change.
            _network = And(_mask, _address);
        }

        /// <summary>
        /// Compares by ToString text, so two masks built from different inputs that print the same
        /// are equal.
        /// </summary>
        public bool Equal(IpMask ipMask)
            => ipMask != null && Equals(ipMask.ToString());

        public override int GetHashCode() => base.GetHashCode();

        public override bool Equals(object obj)
        {
            var vObject = String.Empty;

            // Only an IPAddress or a string can match; an IpMask argument returns false, and Equal
            // passes its string form instead.
            if (obj as IPAddress != null)
                vObject = (obj as IPAddress).ToString();

            else if (obj is string)
                vObject = obj as string;

            else return false;

            return (this.ToString().Equals(vObject.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            string strRep = "localhost";

            if (!_isLocalhost)
            {
                // Counting the prefix length; -1 when the mask is not contiguous
                int subnetMaskBits = 0;
                bool stop = false;

                for (int i = 0; i < _mask.Length * 8; i++)
                    if ((_mask[i / 8] & (0x80 >> (i % 8))) != 0)
                    {
                        subnetMaskBits++;
                        if (stop)
                        {
                            subnetMaskBits = -1;
                            break;
                        }
                        continue;
                    }
                    else
                    {
                        stop = true;
                    }
                strRep = string.Format("{0}{1}{2}", new IPAddress(_address), "/", (subnetMaskBits >= 0) ? subnetMaskBits.ToString() : new IPAddress(_mask).ToString());
            }

            return strRep;
        }

        // bitwise AND of two byte arrays
        private static byte[] And(byte[] trace, byte[] span)
        {
            // The length comes from trace, so span must be at least as long.
            byte[] array = new byte[trace.Length];
            for (int i = 0; i < array.Length; i++)
                array[i] = (byte)(trace[i] & span[i]);
            return array;
        }

        private static bool BytesEqual(byte[] trace, byte[] span)
        {
            if (trace.Length != span.Length)
                return false;

            for (int i = 0; i < trace.Length; i++)
                if (trace[i] != span[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Parses "address/bits", "address/mask", "address" or "localhost"
        /// </summary>
        public static IpMask Parse(string address)
        {
            // The localhost check ignores case and surrounding spaces.
            if (address.Trim().ToLowerInvariant().Equals("localhost"))
            {
                return new IpMask()
                {
                    _isLocalhost = true
                };
            }

            string[] split = address.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Input without a slash gets a single-host prefix: 32 bits for IPv4, 128 for IPv6.
            if (split.Length < 2)
                split = new string[] { split[0], split[0].Contains(':') ? "128" : "32" };

            IPAddress ipAddress = default(IPAddress);
            if (!IPAddress.TryParse(split[0].Trim(), out ipAddress))
                throw new ArgumentException(ParseError);

            int numberOfBits;
            if (Int32.TryParse(split[1], out numberOfBits))
            {
                return new IpMask(ipAddress, numberOfBits);
            }

            IPAddress ipMask;
            if (IPAddress.TryParse(split[1], out ipMask))
            {
                byte[] addressBytes = ipAddress.GetAddressBytes();
                byte[] maskBytes = ipMask.GetAddressBytes();
                // A dotted mask must be the same length as the address, so an IPv6 mask on an IPv4
                // address falls through to the error.
                if (maskBytes.Length == addressBytes.Length)
                    return new IpMask(addressBytes, maskBytes);
            }
            throw new ArgumentException(ParseError);
        }

        public static bool TryParse(string address, out IpMask output)
        {
            try
            {
                output = Parse(address);
                return true;
            }

            catch (Exception)
            {
                output = null;
                return false;
            }
        }        
    }

}
