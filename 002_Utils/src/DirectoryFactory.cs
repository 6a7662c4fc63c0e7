/*
 * Creates and checks SHA-256 RSA signatures with BouncyCastle, parsing the PEM key text again on
 * every call. Sign returns Base64 text but Verify takes raw signature bytes, so a Sign result must
 * be Base64-decoded before it is passed to Verify.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Utils
{
    public static class DirectoryFactory
    {
        private static ISigner CreateSigner()
        {
            return SignerUtilities.GetSigner("SHA-256withRSA");
        }

        public static string Sign(byte[] input, string privateKeyText)
        {
            // The PEM text must decode to a full key pair, or the cast throws.
            var keyPair = (AsymmetricCipherKeyPair)new PemReader(new StringReader(privateKeyText)).ReadObject();
            
            var signer = CreateSigner();
            
            signer.Init(true, keyPair.Private);
            signer.BlockUpdate(input, 0, input.Length);

            return Convert.ToBase64String(signer.GenerateSignature());
        }

        public static bool Verify(byte[] input, byte[] signature, string publicKeyText)
        {
            // The PEM text here must decode to RSA public key parameters, or the cast throws.
            var publicKey = (RsaKeyParameters)new PemReader(new StringReader(publicKeyText)).ReadObject();
            
            var signer = CreateSigner();
            
            signer.Init(false, publicKey);
            signer.BlockUpdate(input, 0, input.Length);
            
            return signer.VerifySignature(signature);
        }

    }
}
