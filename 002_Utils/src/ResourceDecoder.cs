/*
 * Turns a packed resource stream into raw bytes. A four-byte header comes first, and its last
 * byte, bit-inverted, holds option flags; the body is then optionally DES-decrypted and then
 * optionally deflate-decompressed. Both stages write into static MemoryStream buffers that are
 * created once in the static constructor and reused on every call with Position reset to zero,
 * which is why DecodeLocked serializes calls on syncRoot. Decode tries the locked path and calls
 * DecodeStream directly when a HostProtectionException is thrown. When neither flag is set, the
 * rest of the input after the header is returned as is.
 */
using System.IO;
using System.Reflection;
using System.IO.Compression;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;

namespace Utils
{
    internal class ResourceDecoder
    {
        static readonly object syncRoot;
        static readonly int decryptBufferSize = int.MaxValue;
        static readonly int decompressBufferSize = int.MinValue;

        static readonly MemoryStream decryptBuffer = null;
        static readonly MemoryStream decompressBuffer = null;

        static ResourceDecoder()
        {
            decryptBuffer = new MemoryStream(0);
            decompressBuffer = new MemoryStream(0);
            syncRoot = new object();
        }

        static string GetAssemblyName(Assembly assembly)
        {
            string fullName = assembly.FullName;
            // Keeps the simple name before the first comma, e.g. Utils, Version=… gives Utils.
            int separator = fullName.IndexOf(',');
            if (separator >= 0)
                fullName = fullName.Substring(0, separator);

            return fullName;
        }

        /// <summary>
        /// Parses the 16 hex digits after PublicKeyToken= into eight bytes in text order, e.g.
        /// 0123456789abcdef gives 01 23 … ef on a little-endian machine; a null token yields an
        /// empty array and any parse failure yields null.
        /// </summary>
        static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                string fullName = assembly.FullName;
                int keyIndex = fullName.IndexOf("PublicKeyToken=");
                if (keyIndex < 0)
                    keyIndex = fullName.IndexOf("publickeytoken=");

                if (keyIndex < 0)
                    return new byte[0];

                keyIndex += 15;

                if (fullName[keyIndex] == 'n' || fullName[keyIndex] == 'N')
                    return new byte[0];

                string hex = fullName.Substring(keyIndex, 16);
                long key = long.Parse(hex, NumberStyles.HexNumber);
                var tokenBytes = System.BitConverter.GetBytes(key);
                // BitConverter emits the long least significant byte first on little-endian
                // machines, so reversing restores the digit order of the text.
                System.Array.Reverse(tokenBytes);
                return tokenBytes;
            }
            catch
            {
            }
            return null;
        }

        ///<summary>
        ///Decodes the resource stream while holding the shared lock.
        ///</summary>
        ///<param name="input"> </param>
        ///<returns>Resource data in raw bytes.</returns>
        internal static byte[] DecodeLocked(Stream input)
        {
            byte[] result;
            var locker = syncRoot;
            // Held around the whole decode because both stages reuse the same static buffers.
            System.Threading.Monitor.Enter(locker);
            try
            {
                result = DecodeStream(97L, input);
            }
            finally
            {
                System.Threading.Monitor.Exit(locker);
            }
            return result;
        }

        internal static byte[] Decode(long key, Stream input)
        {
            try
            {
                return DecodeLocked(input);
            }
            catch (HostProtectionException)
            {
                return DecodeStream(97L, input);
            }
        }

        internal static byte[] DecodeStream(long key, Stream input)
        {
            var underlyingStream = input;
            MemoryStream tempStream = null;

            // Three bytes are skipped and the fourth, inverted, is the flag byte: bit 2 selects
            // decryption and bit 8 decompression.
            for (int i = 1; i < 4; i++)
                input.ReadByte();
            ushort options = (ushort)input.ReadByte();
            options = (ushort)~options;

            // Decrypt
            if ((options & 2) != 0)
            {
                var des = new DESCryptoServiceProvider();
                byte[] outputBlock = new byte[8];
                // The DES IV and key follow the header as two eight-byte fields, so the ciphertext
                // starts 20 bytes after the header began.
                input.Read(outputBlock, 0, 8);
                des.IV = outputBlock;
                byte[] mkey = new byte[8];
                int read = input.Read(mkey, 0, 8);

                var keyIsEmpty = true;
                foreach (byte b in mkey)
                {
                    if (b != 0)
                    {
                        keyIsEmpty = false;
                        break;
                    }
                }
                // An all-zero key field means the key is taken from the executing assembly's
                // public key token instead.
                if (keyIsEmpty)
                {
                    mkey = GetPublicKeyToken(System.Reflection.Assembly.GetExecutingAssembly());
                }
                des.Key = mkey;

                if (decryptBuffer == null)
                {
                    if (decryptBufferSize == int.MaxValue)
                    {
                        decryptBuffer.Capacity = (int)(input.Length);
                    }
                    else
                    {
                        decryptBuffer.Capacity = decryptBufferSize;
                    }
                }
                decryptBuffer.Position = 0L;

                ICryptoTransform transform = des.CreateDecryptor();
                int inputBlockSize = transform.InputBlockSize;
                int outputBlockSize = transform.OutputBlockSize;

                byte[] outputBuffer = new byte[transform.OutputBlockSize];
                byte[] inputBuffer = new byte[transform.InputBlockSize];
                int position = (int)(input.Position);
                // Strict less-than keeps the last block, full or partial, for TransformFinalBlock,
                // which removes the padding: with 44 bytes and ciphertext from 20, the blocks at
                // 20 and 28 go through TransformBlock and the final eight bytes from 36 end it.
                while (position + inputBlockSize < input.Length)
                {
                    input.Read(inputBuffer, 0, inputBlockSize);
                    int bytesOut = transform.TransformBlock(inputBuffer, 0, inputBlockSize, outputBuffer, 0);
                    decryptBuffer.Write(outputBuffer, 0, bytesOut);
                    position += inputBlockSize;
                }

                int lastRead = input.Read(inputBuffer, 0, (int)(input.Length - position));
                byte[] lastBlock = transform.TransformFinalBlock(inputBuffer, 0, (int)(input.Length - position));
                decryptBuffer.Write(lastBlock, 0, lastBlock.Length);

                // Rewinds the decrypted data so the decompress stage, if flagged, reads it from
                // the start.
                underlyingStream = decryptBuffer;
                underlyingStream.Position = 0L;
                tempStream = decryptBuffer;
            }

            // Decompress
            if ((options & 8) != 0)
            {
                if (decompressBuffer == null)
                {
                    if (decompressBufferSize == int.MinValue)
                    {
                        decompressBuffer.Capacity = (int)(underlyingStream.Length) * 2;
                    }
                    else
                    {
                        decompressBuffer.Capacity = decompressBufferSize;
                    }
                }
                decompressBuffer.Position = 0L;

                // Reads the decrypted buffer when decryption ran, otherwise the input right after
                // the header.
                DeflateStream deflateInput = new DeflateStream(underlyingStream, CompressionMode.Decompress);
                int readSize = 1000;
                byte[] decompressBufferBytes = new byte[readSize];
                int deflateOutput;

                // Pulls 1000-byte chunks and stops after the first read that returns fewer.
                do
                {
                    deflateOutput = deflateInput.Read(decompressBufferBytes, 0, readSize);
                    if (deflateOutput > 0)
                    {
                        decompressBuffer.Write(decompressBufferBytes, 0, deflateOutput);
                    }
                } while (deflateOutput >= readSize);

                tempStream = decompressBuffer;
            }

            // A flagged stage leaves its output in tempStream; decompression replaces the
            // decryption result because it runs last.
            if (tempStream != null)
            {
                return tempStream.ToArray();
            }
            else
            {
                byte[] dstBuffer = new byte[input.Length - input.Position];
                int bytesRead = input.Read(dstBuffer, 0, dstBuffer.Length);
                return dstBuffer;
            }
        }
    }
}
