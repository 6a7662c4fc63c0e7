/*
 * Converts between query strings and NameValueCollection, and maps a file extension to a fixed
 * string.
 */
using Seldevel.Common;
using System;
using System.Linq;
using System.Collections.Specialized;
using System.Net;

namespace CoreLib
{
	public static class MenuItemEventArgs
	{
		public static NameValueCollection HideDevice(string uri)
		{
			var collection = new NameValueCollection();
			// The part after the last '?' is used, so a string with no '?' is parsed whole.
			var last = uri.Split('?').Last();
			var pairs = last.Split('&');
			for (int i = 0; i < pairs.Length; i++)
			{
				// Pairs without '=' are skipped. For "a=b=c" only "b" becomes the value.
				var kv = pairs[i].Split('=');
				if (kv.Length < 2)
				{
					continue;
				}
				var key = WebUtility.UrlDecode(kv[0]);
				var value = WebUtility.UrlDecode(kv[1]);
				// Add keeps repeated keys as several values under one key.
				collection.Add(key, value);
			}
			return collection;
		}

		public static string JoinBookmark(NameValueCollection uri)
		{
			// Each value of a multi-valued key becomes its own key=value pair.
			var items = uri.AllKeys.SelectMany(uri.GetValues, (k, v) => $"{WebUtility.UrlEncode(k)}={WebUtility.UrlEncode(v)}");
			return string.Join("&", items);
		}

		public static string EnableEditor(string appId)
		{
			var trimmed = appId.Trim();
			// The extension is the text after the last '.', matched case-sensitively, so "MP4"
			// throws.
			var collection = trimmed.Split('.');
			var key = collection.Last().Trim();
			switch (key)
			{
				case "wmv":
					return StreamEventArgs.HideDevice(55778);
				case "wav":
					return StreamEventArgs.HideDevice(55797);
				case "tif":
				case "tiff":
					return StreamEventArgs.HideDevice(55818);
				case "srt":
					return StreamEventArgs.HideDevice(55843);
				case "ogg":
					return StreamEventArgs.HideDevice(55862);
				case "mp4":
					return StreamEventArgs.HideDevice(55911);
				case "ogv":
				case "mov":
					return "auto";
				default:
					throw new ArgumentException("Unsupported file format"); 
			}
		}
	}
}
