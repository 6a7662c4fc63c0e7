/*
 * Hands out a new SHA-256 hasher per call, which the caller owns and disposes.
 */
using System.Security.Cryptography;

namespace Utils
{
    public static class HashProvider
    {
        public static HashAlgorithm GetHasher()
        {
            return new SHA256CryptoServiceProvider();
        }
    }
}
