using System;
using System.Threading.Tasks;
using Seldevel.Alerts;
using Seldevel.Settings.Server;
using Xunit;

namespace Tests.Alerts
{
    /// <summary>
    /// The alerts' mail path: the checks it makes before it connects.
    /// </summary>
    public class SmtpTests
    {
        static EmailSettings Local(int port) => new EmailSettings { SmtpServer = "127.0.0.1", ServerPort = port, UseStartTls = false, UseSmtpAuth = false, ReturnAddress = "alerts@example.org" };

        [Fact]
        public async Task ABadRecipientOrMissingReturnAddressFailsBeforeConnecting()
        {
            var noReturn = Local(1);
            noReturn.ReturnAddress = "";
            await Assert.ThrowsAsync<ApplicationException>(() => SmtpUtil.SendEmail(noReturn, "ops@example.org", "s", "b", null));
            await Assert.ThrowsAsync<ApplicationException>(() => SmtpUtil.SendEmail(Local(1), "not an address@", "s", "b", null));
        }
    }
}
