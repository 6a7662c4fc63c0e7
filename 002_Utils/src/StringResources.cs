/*
 * Loads one embedded resource at type initialization, decodes it through ResourceDecoder, and
 * serves length-prefixed UTF-16 strings from it by byte offset.
 */
using System;
using System.Reflection;
using System.Text;

namespace Utils
{
    internal class StringResources
    {
        // String resources handler
        internal static readonly byte[] data;

        static StringResources()
        {
            if (data == null)
            {
                string resourceName = "VXRpbHMk";
                byte[] nameBytes = Convert.FromBase64String(resourceName);
                resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

                data = ResourceDecoder.Decode(97L, resourceStream);
            }
        }

        internal static string GetString(int offset)
        {
            // The first byte's top bits pick the prefix size: 0xxxxxxx is a one-byte length up to
            // 127, 10xxxxxx a two-byte length and 11xxxxxx a four-byte one, with the flag bits
            // masked off; e.g. 0x81 0x02 gives 258.
            int length = 0;
            if ((data[offset] & 128) == 0)
            {
                length = data[offset];
                offset++;
            }
            else if ((data[offset] & 64) == 0)
            {
                length = ((data[offset] & -129) << 8);
                length |= data[offset + 1];
                offset += 2;
            }
            else
            {
                length = ((data[offset] & -193) << 24);
                length |= data[offset + 1] << 16;
                length |= data[offset + 2] << 8;
                length |= data[offset + 3];
                offset += 4;
            }
            if (length < 1)
                return string.Empty;
            // Length counts bytes, so 258 bytes yield 129 characters; the result is interned.
            string s = Encoding.Unicode.GetString(data, offset, length);

            return string.Intern(s);
        }
    }
}
