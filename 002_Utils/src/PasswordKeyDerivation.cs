/*
 * Wraps PasswordDeriveBytes behind the DeriveBytes base so callers see only GetBytes and Reset,
 * each forwarded unchanged to the inner instance built in the constructor.
 */
using System.Security.Cryptography;

namespace Utils
{
    class PasswordKeyDerivation : DeriveBytes
    {
        DeriveBytes inner;

        public PasswordKeyDerivation(string password, byte[] salt, string hashName, int iterations)
        {
            this.inner = new PasswordDeriveBytes(password, salt, hashName, iterations);
        }

        public override byte[] GetBytes(int cb)
        {
            return inner.GetBytes(cb);
        }

        public override void Reset()
        {
            inner.Reset();
        }
    }
}
