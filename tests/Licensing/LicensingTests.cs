using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Licensing;
using Xunit;

namespace Tests.Licensing
{
    public class LicensingTests
    {
        /// <summary>Stored licence settings kept in memory, with no trial stores.</summary>
        class MemoryProvider : ProjectProvider
        {
            public SolutionFactory Stored = new SolutionFactory();
            public void HideDevice(SolutionFactory settings) => Stored = settings;
            public SolutionFactory JoinBookmark() => Stored;
            public void EnableEditor() { }
            public IEnumerable<DatabaseSet> UnregisterServer => new DatabaseSet[0];
        }

        static string NewFile() => Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N") + ".txt");

        static ILicense ValidateAndApply(ImageProvider service)
        {
            var license = service.ValidateLicense();
            service.ApplyLicense(license.ID, LicenseStatusMode.NotSetYet);
            return service.GetCurrent();
        }

        [Fact]
        public void AFreshMachineHasAnExpiredTrialAndNoProMode()
        {
            var file = NewFile();
            var service = new ImageProvider(new LicenseSettingsFile(file));
            var license = ValidateAndApply(service);

            Assert.Equal(EntitlementSource.Trial, license.Source);
            Assert.Equal(InvalidReason.TrialExpired, license.InvalidReason);
            Assert.False(license.Entitled);
            Assert.Equal(LicenseStatusMode.NotSetYet, license.EffectiveMode);
            Assert.False(license.IsProMode());
            Assert.False(license.IsFreeMode());
            Assert.Equal(LicenseType.LimitedTrial, license.LicenseType);
        }

        [Fact]
        public async Task AMalformedKeyIsRefusedAsInvalidKeyString()
        {
            var service = new ImageProvider(new LicenseSettingsFile(NewFile()));
            Assert.False(service.CanApplyLicenseKey("ABCD-1234", out _, out var error));
            Assert.False(string.IsNullOrEmpty(error));

            var license = await service.ValidateLicenseKey(" abcd-1234 ", "user", "user@example.org", null);
            Assert.Equal(InvalidReason.InvalidKeyString, license.InvalidReason);
            Assert.False(license.Entitled);
        }

        [Fact]
        public void AStoredBundleWithABadSignatureIsRefused()
        {
            using var rsa = RSA.Create(2048);
            var pem = rsa.ExportSubjectPublicKeyInfoPem();
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("k=v\n"));
            var signature = Convert.ToBase64String(new byte[256]);
            var text = StreamEventArgs.HideDevice(42855) + "=" + payload + "\n" + StreamEventArgs.HideDevice(42862) + "=" + signature + "\n";
            var provider = new MemoryProvider();
            provider.Stored.agt = text;
            var service = new ImageProvider(provider);
            service.ExtractMethod(pem);
            var license = ValidateAndApply(service);
            Assert.Equal(EntitlementSource.Bundle, license.Source);
            Assert.Equal(InvalidReason.InvalidSignature, license.InvalidReason);
            Assert.False(license.Entitled);
            Assert.Equal(string.Empty, provider.Stored.agt);
        }

        [Fact]
        public async Task AFailingServerCheckCountsAsAServerError()
        {
            var service = new ImageProvider(new LicenseSettingsFile(NewFile()));
            Assert.False(service.UnregisterServer);
            await Assert.ThrowsAsync<MethodType>(() => service.CheckDirectory("KEY", "user", null, false));
            Assert.True(service.UnregisterServer);
            Assert.True(service.ShowConfig(DateTime.UtcNow) > DateTime.UtcNow.AddMinutes(14));
        }
    }
}
