using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    /// <summary>
    /// Symmetric helpers that derive the cipher key from a password string. The salt and IV are
    /// fixed, so the same key and input always give the same output, and Encrypt and Decrypt must
    /// use identical constants.
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>
        /// Changing any of these values changes the derived key, and data encrypted before the
        /// change can no longer be decrypted.
        /// </summary>
        const int Iterations = 2;
        const int KeySize = 256; // 2^8
        static string hashName = "dGhlaW5kdXN0bHl3YXIuY29t";
        static string saltText = "c. f d@t9oIg<s5k qKs1e1j|4 dG";
        static string initVector = "ra8tY*i)2h7 tssM";

        /// <summary>
        /// Creates a short key from the given text.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string CreateMachineKey(string text)
        {
            // Hashes twice: SHA-512 of the UTF-8 text, then SHA-512 of that hash.
            var sha = SHA512Managed.Create();
            byte[] preHash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            var hashString = Convert.ToBase64String(sha.ComputeHash(preHash));

            // Base64 of the 64-byte hash is 88 characters. Dropping '+', '/' and '=' and
            // lowercasing leaves the first 10 letters or digits. Substring throws if fewer than 10
            // remain.
            var finalKey = new string(hashString.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant().Substring(0, 10);

            return finalKey;
        }

        /// <summary>
        /// Convenience method for calling <see cref="Decrypt(byte[],string)" />
        /// specifically for decrypting a file.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="encKey"></param>
        /// <returns>Bytes of the resulting decrypted file.</returns>
        public static byte[] DecryptFile(string path, string encKey)
        {
            // Reads the whole file into memory. A failed decryption yields an empty array, not an
            // exception.
            return Decrypt(File.ReadAllBytes(path), encKey);
        }

        /// <summary>
        /// Convenience method for calling <see cref="Encrypt(byte[],string)" />
        /// specifically for encrypting a file.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="targetPath"></param>
        /// <param name="encKey"></param>
        public static void EncryptFile(string sourcePath, string targetPath, string encKey)
        {
            byte[] EncryptedBytes = Encrypt(File.ReadAllBytes(sourcePath), encKey);
            // WriteAllBytes overwrites targetPath if it already exists.
            File.WriteAllBytes(targetPath, EncryptedBytes);
        }


        ///<summary>
        ///Encode byte array with a <paramref name="encKey"/> in AES encryption.
        ///</summary>
        ///<param name="bytesToBeEncrypted">data to be encrypted in raw bytes.</param>
        ///<param name="encKey">key to encrypt with.</param>
        ///<returns>encrypted data in raw bytes.</returns>
        public static byte[] Encrypt(byte[] bytesToBeEncrypted, string encKey)
        {
            return Encrypt<AesAlgorithm /* AES */>(bytesToBeEncrypted, encKey);
        }


        /// <summary>
        /// Encode byte array with a <paramref name="encKey"/> in <typeparamref name="TSymmetricAlgorithm"/>  encryption.
        /// </summary>
        /// <param name="bytesToBeEncrypted">data to be encrypted in raw bytes.</param>
        /// <param name="encKey">key to encrypt with.</param>
        /// <returns>encrypted data in raw bytes.</returns>
        public static byte[] Encrypt<TSymmetricAlgorithm>(byte[] bytesToBeEncrypted, string encKey)
            where TSymmetricAlgorithm : SymmetricAlgorithm, new()
        {
            byte[] vectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] nonsalt = Encoding.ASCII.GetBytes(saltText);
            byte[] encryptedBytes;
            using (TSymmetricAlgorithm rij = new TSymmetricAlgorithm())
            {
                // KeySize / 8 = 32 bytes, a 256-bit AES key. The IV text is 16 ASCII characters,
                // which matches the AES block size.
                var saltedKey = new PasswordKeyDerivation(encKey, nonsalt, hashName, Iterations)
                    .GetBytes(KeySize / 8);

                rij.Mode = CipherMode.CBC;

                using (ICryptoTransform cryptoEncryptor = rij.CreateEncryptor(saltedKey, vectorBytes))
                {
                    using (MemoryStream encryptedMStream = new MemoryStream())
                    using (CryptoStream encryptedCStream = new CryptoStream(encryptedMStream,
                        cryptoEncryptor, CryptoStreamMode.Write))
                    {
                        encryptedCStream.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // FlushFinalBlock writes the padded last block. Reading the memory stream
                        // before this call would miss the tail.
                        encryptedCStream.FlushFinalBlock();

                        encryptedBytes = encryptedMStream.ToArray();
                    }
                }
            }
            return encryptedBytes;
        }


        ///<summary>
        ///Decode byte array with a <paramref name="encKey"/> in AES encryption.
        ///</summary>
        ///<param name="bytesToBeDecrypted">data to be decrypted in raw bytes.</param>
        ///<param name="encKey">key to decrypt with.</param>
        ///<returns>decrypted data in raw bytes.</returns>
        public static byte[] Decrypt(byte[] bytesToBeDecrypted, string encKey)
        {
            return Decrypt<AesAlgorithm>(bytesToBeDecrypted, encKey);
        }


        /// <summary>
        /// Decode byte array with a <paramref name="encKey"/> in <typeparamref name="TSymmetricAlgorithm"/>  encryption.
        /// </summary>
        /// <param name="bytesToBeDecrypted">data to be decrypted in raw bytes.</param>
        /// <param name="encKey">key to decrypt with.</param>
        /// <returns>decrypted data in raw bytes.</returns>
        public static byte[] Decrypt<TSymmetricAlgorithm>(byte[] bytesToBeDecrypted, string encKey)
            where TSymmetricAlgorithm : SymmetricAlgorithm, new()
        {
            byte[] vectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] nonsalt = Encoding.ASCII.GetBytes(saltText);
            byte[] decryptedBytes;
            using (TSymmetricAlgorithm rij = new TSymmetricAlgorithm())
            {
                var saltedKey = new PasswordKeyDerivation(encKey, nonsalt, hashName, Iterations)
                    .GetBytes(KeySize / 8);

                rij.Mode = CipherMode.CBC;

                // Any failure, such as a wrong key, bad padding or truncated data, returns an
                // empty array. Callers cannot tell that apart from an empty plaintext.
                try
                {
                    using (ICryptoTransform decryptor = rij.CreateDecryptor(saltedKey, vectorBytes))
                    {
                        using (MemoryStream encryptedMStream = new MemoryStream(bytesToBeDecrypted))
                        using (CryptoStream encryptedCStream = new CryptoStream(encryptedMStream,
                            decryptor, CryptoStreamMode.Read))
                        {
                            // Padding only adds bytes, so the plaintext is never longer than the
                            // ciphertext. The buffer is trimmed to the bytes actually read.
                            decryptedBytes = new byte[bytesToBeDecrypted.Length];

                            var decryptedByteCount = 0;
                            int readCount;
                            // Read may return fewer bytes than requested, so the loop keeps
                            // reading until it returns 0.
                            while ((readCount = encryptedCStream.Read(decryptedBytes, decryptedByteCount,
                                decryptedBytes.Length - decryptedByteCount)) > 0)
                            {
                                decryptedByteCount += readCount;
                            }

                            Array.Resize(ref decryptedBytes, decryptedByteCount);
                        }
                    }
                }
                catch
                {
                    return new byte[0];
                }
            }
            return decryptedBytes;
        }

        /// <summary>
        /// Wraps Aes, which is abstract, so it can satisfy the new() constraint of the generic
        /// methods. Only key and IV calls are forwarded to the inner instance.
        /// </summary>
        private class AesAlgorithm : SymmetricAlgorithm
        {
            Aes aes = Aes.Create();

            public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
            {
                return aes.CreateDecryptor(rgbKey, rgbIV);
            }

            public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
            {
                return aes.CreateEncryptor(rgbKey, rgbIV);
            }

            public override void GenerateIV()
            {
                aes.GenerateIV();
            }

            public override void GenerateKey()
            {
                aes.GenerateKey();
            }
        }
    }
}
