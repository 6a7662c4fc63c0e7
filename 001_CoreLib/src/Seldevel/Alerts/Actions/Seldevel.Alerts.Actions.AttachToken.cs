/*
 * Holds a token string with a dictionary of named parameters and has no behaviour of its own.
 */
using System.Collections.Generic;
using Seldevel;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.Settings;

namespace Seldevel.Alerts.Actions
{
	public class AttachToken
	{
		public AttachToken()
		{
		}

		public string Token { get; set; }

		public Dictionary<string, object> Params { get; set; }
	}
}
