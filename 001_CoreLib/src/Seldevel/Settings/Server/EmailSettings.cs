/*
 * Holds SMTP mail settings persisted through SettingsBase. The password is swapped for an
 * encrypted, prefixed form in OnSerializing and restored to plaintext in OnSerialized, so those
 * two calls must come in pairs. After deserialization, a prefixed value is decrypted back to
 * plaintext.
 */
using Remoting;
using System;
using System.Linq;
using System.Text;
using Utils;
using Seldevel;
using Seldevel.Common;
using System.Runtime.Serialization;

namespace Seldevel.Settings.Server
{
	public class EmailSettings : SettingsBase
	{
		const string ENCRYPTION_PASSWORD = "ENCRYPTION_PASSWORD_PLACEHOLDER";

		/// <summary>
		/// Marks a stored password as encrypted; values without it are left unchanged on load.
		/// </summary>
		const string PASS_ENCODED_PREFIX = "enc::::";

		/// <summary>
		/// Holds the plaintext between OnSerializing and OnSerialized.
		/// </summary>
		string _origSmptPass;

		public EmailSettings()
		{
			
		}

		[Setting]
		public string ReturnAddress { get; set; }

		[Setting]
		public string SmtpServer { get; set; }

		[Setting("25")]
		public int ServerPort { get; set; }

		[Setting("false")]
		public bool UseSmtpAuth { get; set; }

		[Setting]
		public string SmtpServerUsername { get; set; }

		[Setting]
		public string SmtpServerPassword { get; set; }

		[Setting("true")]
		public bool UseStartTls { get; set; }

		public override void OnSerializing()
		{
			if(!string.IsNullOrWhiteSpace(SmtpServerPassword))
			{
				_origSmptPass = SmtpServerPassword;
				
				// UTF-32 uses four bytes per character, so "abc" gives 12 bytes and is stored as
				// "enc::::12:::::" followed by the Base32 text.
				var plainBytes = Encoding.UTF32.GetBytes(SmtpServerPassword);

				var encryptedBytes = EncryptionHelper.Encrypt(plainBytes, ENCRYPTION_PASSWORD);
				
				var encodedEncrypted = Utilidors.EncodeBase32(encryptedBytes);

				SmtpServerPassword = string.Format("{0}{1}:::::{2}", PASS_ENCODED_PREFIX, plainBytes.Length, encodedEncrypted);
			}
		}

		public override void OnSerialized()
		{
			// Restores only when OnSerializing replaced a non-empty password.
			if(_origSmptPass != null)
			{
				SmtpServerPassword = _origSmptPass;

				_origSmptPass = null;
			}
		}

		[OnDeserialized]
		internal void DecryptSmtpPassword(StreamingContext ctx)
		{
			if(!string.IsNullOrWhiteSpace(SmtpServerPassword))
			{
				if(SmtpServerPassword.StartsWith(PASS_ENCODED_PREFIX))
				{
					var encrParams = SmtpServerPassword.Remove(0, PASS_ENCODED_PREFIX.Length);

					// Splits once into the byte length and the Base32 payload.
					var encParams = encrParams.Split(new string[] { ":::::" }, 2, StringSplitOptions.None);

					int origLength = int.Parse(encParams[0]);

					var encrypted = Utilidors.DecodeBase32(encParams[1]);

					var clear = EncryptionHelper.Decrypt(encrypted, ENCRYPTION_PASSWORD);

					// Take keeps only the recorded byte length, dropping any extra bytes the
					// decryption returns.
					SmtpServerPassword = Encoding.UTF32.GetString(clear.Take(origLength).ToArray());
				}
				else
				{
					// probably deserializing values that weren't saved encrypted
				}
			}
		}
	}
}
