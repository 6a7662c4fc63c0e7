/*
 * Web server settings: disabled by default, port 7464, authentication on, and a username and
 * password with no default.
 */
using System.Security.Cryptography;

namespace Seldevel.Settings.Server
{
	public class WebServerSettings : SettingsBase
	{
		public WebServerSettings()
		{
			
		}

		[Setting("false")]
		public bool ServerEnabled { get; set; }

		[Setting("7464")]
		public int Port { get; set; }

		[Setting("true")]
		public bool Authenticate { get; set; }

		[Setting]
		public string Username { get; set; }

		[Setting]
		public string Password { get; set; }
	}
}
