using System;
using System.Security.Cryptography;
using System.Text;
using CoreLib;
using Xunit;

namespace Tests.Licensing
{
    public class BundleTests
    {
        [Fact]
        public void ABundleWithABadSignatureIsNotValid()
        {
            using var rsa = RSA.Create(2048);
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("k=v\n"));
            var signature = Convert.ToBase64String(new byte[256]);
            var text = StreamEventArgs.HideDevice(42855) + "=" + payload + "\n" + StreamEventArgs.HideDevice(42862) + "=" + signature + "\n";
            var bundle = FileSettings.QuoteNode(text, rsa.ExportSubjectPublicKeyInfoPem(), true);
            Assert.False(bundle.ValidSignature);
            Assert.True(bundle.FreshFromServer);
            Assert.False(FileSettings.QuoteNode("", rsa.ExportSubjectPublicKeyInfoPem()).ValidSignature);
        }
    }
}
