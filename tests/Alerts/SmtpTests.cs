using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Seldevel.Alerts;
using Seldevel.Settings.Server;
using Stubs;
using Xunit;

namespace Tests.Alerts
{
    /// <summary>
    /// The alerts' mail path against the local SMTP stand-in.
    /// </summary>
    public class SmtpTests
    {
        static EmailSettings Local(int port) => new EmailSettings { SmtpServer = "127.0.0.1", ServerPort = port, UseStartTls = false, UseSmtpAuth = false, ReturnAddress = "alerts@example.org" };

        [Fact]
        public async Task MailWithTextAndHtmlReachesEveryRecipient()
        {
            using var smtp = new SmtpSink();
            await SmtpUtil.SendEmail(Local(smtp.Port), "ops@example.org; oncall@example.org", "Slow target", "text body", "<b>html body</b>");
            Assert.True(smtp.Messages.TryTake(out var message, TimeSpan.FromSeconds(10)));
            Assert.Contains("Subject: Slow target", message);
            Assert.Contains("To: ops@example.org, oncall@example.org", message);
            Assert.Contains("multipart/alternative", message);
            Assert.Contains("<b>html body</b>", message);
        }

        [Fact]
        public async Task ABadRecipientOrMissingReturnAddressFailsBeforeConnecting()
        {
            var noReturn = Local(1);
            noReturn.ReturnAddress = "";
            await Assert.ThrowsAsync<ApplicationException>(() => SmtpUtil.SendEmail(noReturn, "ops@example.org", "s", "b", null));
            await Assert.ThrowsAsync<ApplicationException>(() => SmtpUtil.SendEmail(Local(1), "not an address@", "s", "b", null));
        }

        [Fact]
        public async Task AClosedPortFailsWithTheSocketError()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var error = await Assert.ThrowsAsync<SocketException>(() => SmtpUtil.SendEmail(Local(closed), "ops@example.org", "s", "b", null));
            Assert.Equal(SocketError.ConnectionRefused, error.SocketErrorCode);
        }
    }
}
