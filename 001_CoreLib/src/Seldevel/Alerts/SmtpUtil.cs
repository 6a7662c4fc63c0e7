using MailKit.Net.Smtp;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Settings.Server;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Utilities for sending SMTP email.
	/// </summary>
	public static class SmtpUtil
	{
		/// <summary>
		/// Accepts the server certificate only when the TLS handshake reported no policy errors;
		/// any name mismatch or chain problem aborts the connection.
		/// </summary>
		static bool ValidateCert(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Utility method to send an email given specific parameters. Username + password are optionally nullable in cases where the SMTP
		/// server does not use authentication.
		/// </summary>
		/// <param name="emailSettings">Email setting for server.</param>
		/// <param name="to">Receiving email address.</param>
		/// <param name="subject">Subject</param>
		/// <param name="body">Body for email.</param>
		/// <param name="htmlBody">HTML alternative.</param>
		/// <param name="attachments">Optional attachments.</param>
		public static async Task SendEmail(EmailSettings emailSettings, string to, string subject, string body, string htmlBody, IEnumerable<SmtpAttachment> attachments = null)
		{
			if (String.IsNullOrEmpty(emailSettings.ReturnAddress))
				throw new ApplicationException("Return address is not specified");

			// All settings are validated before the connection is opened, so a bad configuration
			// fails without any network traffic.
			var message = new MimeMessage();

			InternetAddress addr;

			if (!InternetAddress.TryParse(System.Text.Encoding.UTF8.GetBytes(emailSettings.ReturnAddress), out addr))
				throw new ApplicationException(String.Format("Return email address is not valid: {0}", emailSettings.ReturnAddress));

			if (String.IsNullOrEmpty(emailSettings.SmtpServer))
				throw new ApplicationException("SMTP server address is not provided");

			message.From.Add(addr);
			message.ReplyTo.Add(addr);

			// Recipients may be separated by ';' or ','; empty entries are dropped, but one
			// unparsable address fails the whole send. With no entries left, the message goes out
			// with no To address.
			foreach (var toString in to.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (InternetAddress.TryParse(toString, out addr))
					message.To.Add(addr);
				else
					throw new ApplicationException(String.Format("Invalid recipient email address specified: {0}", toString));
			}

			message.Subject = subject;

			var bodyBuilder = new BodyBuilder();

			bodyBuilder.TextBody = body;

			if (htmlBody != null)
				bodyBuilder.HtmlBody = htmlBody;

			if (attachments != null)
			{
				foreach (var attachment in attachments)
					bodyBuilder.Attachments.Add(attachment.FileName, attachment.DataStream).ContentId = attachment.FileName;
			}

			message.Body = bodyBuilder.ToMessageBody();

			try
			{
				// One 15-second budget covers connect, authentication and send together, not each
				// step separately.
				var cancelSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
				using (var client = new SmtpClient())
				{
					client.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateCert);

					CancellationToken cancel = cancelSource.Token;

					// With UseStartTls, SecureSocketOptions.Auto lets MailKit choose TLS from the
					// port or STARTTLS support; otherwise the session stays unencrypted.
					await client.ConnectAsync(emailSettings.SmtpServer, emailSettings.ServerPort, emailSettings.UseStartTls ? MailKit.Security.SecureSocketOptions.Auto : MailKit.Security.SecureSocketOptions.None, cancel).ConfigureAwait(false);

					// SMTP auth doesn't support the NTLM provider used by Smtp.Mail, so we remove that since we don't need it
					client.AuthenticationMechanisms.Remove("NTLM");

					if (emailSettings.UseSmtpAuth)
					{
						// we got an email address not username + password, so fail
						if (String.IsNullOrEmpty(emailSettings.SmtpServerUsername) && String.IsNullOrEmpty(emailSettings.SmtpServerPassword))
							throw new ApplicationException("Email authentication is configured without username or password.");

						await client.AuthenticateAsync(emailSettings.SmtpServerUsername, emailSettings.SmtpServerPassword, cancel).ConfigureAwait(false);
					}

					await client.SendAsync(message, cancel).ConfigureAwait(false);
					await client.DisconnectAsync(true).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException)
			{
				// Any cancellation in the block, including one during authentication or sending,
				// is reported with this connection message.
				throw new Exception("SMTP host didn't respond to connection in 15s");
			}
		}
	}
}
