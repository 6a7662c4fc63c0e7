/*
 * Holds four string fields and an edition value and moves them between three text forms.
 * HideDevice splits a colon-separated credential. DeployConfig writes a key=value text and
 * SearchStore reads it back through ParseByteParams.MakeDict. HideProcess writes a Base64 block
 * and OrderXmlFile reads it. ExtractEditor builds or resets agt from two parts, and
 * UnregisterServer and LoadPackage cut it apart at two marker strings. Equals compares all five
 * fields, while OrderStub copies only four of them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Utils;
using Seldevel.Licensing;

namespace CoreLib
{
	public class SolutionFactory : IEquatable<SolutionFactory>
	{
		private const int FormatVersion = 1;

		public string agt;

		public string currentData;

		public string logID;

		public string queryHeader;

		public LicenseStatusMode agu;

		/// <summary>
		/// Empty pieces are dropped before counting: "a:b:c" sets logID "a" and currentData "b",
		/// but "::x" leaves one piece and changes nothing.
		/// </summary>
		public void HideDevice(string credentials)
		{
			string[] array = credentials.Split(new char[]
			{
				':'
			}, StringSplitOptions.RemoveEmptyEntries);
			if (array.Length >= 2)
			{
				this.currentData = array[1];
				this.logID = array[0];
			}
		}

		public string JoinBookmark()
		{
			return string.Format(StreamEventArgs.HideDevice(43314), this.logID, this.currentData);
		}

		public bool EnableEditor
		{
			get
			{
				return !string.IsNullOrEmpty(this.agt);
			}
		}

		/// <summary>
		/// Starts 4 characters past the first marker and takes the second marker's index minus 4
		/// characters. With markers at 0 and 20 this yields characters 4 to 19. A null agt throws,
		/// and a negative index or length throws ArgumentOutOfRangeException.
		/// </summary>
		public string UnregisterServer()
		{
			int startIndex = this.agt.IndexOf(StreamEventArgs.HideDevice(43329)) + 4;
			int length = this.agt.IndexOf(StreamEventArgs.HideDevice(43338)) - 4;
			return this.agt.Substring(startIndex, length).Replace(StreamEventArgs.HideDevice(311), "");
		}

		/// <summary>
		/// Returns everything from 4 characters past the second marker to the end, with one
		/// substring removed.
		/// </summary>
		public string LoadPackage()
		{
			int startIndex = this.agt.IndexOf(StreamEventArgs.HideDevice(43338)) + 4;
			return this.agt.Substring(startIndex).Replace(StreamEventArgs.HideDevice(311), "");
		}

		/// <summary>
		/// Only two non-empty parts produce a formatted agt. Otherwise agt is reset to
		/// ReferenceService.keywordsInitialized.
		/// </summary>
		public void ExtractEditor(string first, string second)
		{
			if (!string.IsNullOrEmpty(first))
			{
				if (!string.IsNullOrEmpty(second))
				{
					this.agt = string.Format(StreamEventArgs.HideDevice(43347), first, second);
					return;
				}
			}
			this.agt = ReferenceService.keywordsInitialized;
		}

		/// <summary>
		/// queryHeader is overwritten even when its key is absent, because TryGetValue assigns null
		/// then. If ProcessConverter.HideDevice accepts the stored value against currentData, the
		/// method returns before the edition is read. A failed Enum.TryParse sets agu to its
		/// default.
		/// </summary>
		public void OrderXmlFile(string encoded)
		{
			if (string.IsNullOrEmpty(encoded))
			{
				return;
			}
			byte[] bytes = Convert.FromBase64String(encoded);
			Dictionary<string, string> dictionary = ParseByteParams.MakeDict(Encoding.UTF8.GetString(bytes));
			dictionary.TryGetValue(StreamEventArgs.HideDevice(42998), out this.queryHeader);
			string storedValue;
			if (dictionary.TryGetValue(StreamEventArgs.HideDevice(43380), out storedValue))
			{
				if (ProcessConverter.HideDevice(this.currentData ?? "", storedValue ?? ""))
				{
					return;
				}
			}
			string text = string.Empty;
			if (dictionary.TryGetValue(StreamEventArgs.HideDevice(43409), out text))
			{
				Enum.TryParse<LicenseStatusMode>(text, out this.agu);
			}
		}

		/// <summary>
		/// Writes four lines with the format number 1 first, then Base64-encodes their UTF-8 bytes.
		/// </summary>
		public string HideProcess()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43436), 1.ToString()));
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43461), this.queryHeader));
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43474), this.agu.ToString()));
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43503), this.currentData));
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(stringBuilder.ToString()));
		}

		public bool CopyPage
		{
			get
			{
				return !string.IsNullOrEmpty(this.currentData);
			}
		}

		/// <summary>
		/// agu is not copied, so the copy has the default edition and Equals can return false
		/// against the source.
		/// </summary>
		public SolutionFactory OrderStub()
		{
			return new SolutionFactory
			{
				agt = this.agt,
				currentData = this.currentData,
				logID = this.logID,
				queryHeader = this.queryHeader
			};
		}

		/// <summary>
		/// other must not be null, since its fields are read directly.
		/// </summary>
		public bool Equals(SolutionFactory other)
		{
			return MemoryAttribute.HideDevice(other.agt, this.agt) && MemoryAttribute.HideDevice(other.currentData, this.currentData) && other.agu == this.agu && MemoryAttribute.HideDevice(other.logID, this.logID) && MemoryAttribute.HideDevice(other.queryHeader, this.queryHeader);
		}

		/// <summary>
		/// The agt line is written only when agt is non-null, with one substring replaced.
		/// SearchStore applies the reverse replacement when reading it back.
		/// </summary>
		public string DeployConfig()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43436), 1.ToString()));
			if (this.agt != null)
			{
				stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43534), this.agt.Replace(StreamEventArgs.HideDevice(311), StreamEventArgs.HideDevice(43559))));
			}
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43566), this.currentData));
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43583), this.logID));
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43461), this.queryHeader));
			stringBuilder.AppendLine(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(43474), this.agu.ToString()));
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Keys missing from the text leave fields null and agu at its default. A failed edition
		/// parse also resets agu to its default. The format number line is not read.
		/// </summary>
		public static SolutionFactory SearchStore(string text)
		{
			Dictionary<string, string> dictionary = ParseByteParams.MakeDict(text);
			SolutionFactory result = new SolutionFactory();
			if (dictionary.TryGetValue(StreamEventArgs.HideDevice(43602), out result.agt))
			{
				result.agt = result.agt.Replace(StreamEventArgs.HideDevice(43559), StreamEventArgs.HideDevice(311));
			}
			dictionary.TryGetValue(StreamEventArgs.HideDevice(43625), out result.currentData);
			dictionary.TryGetValue(StreamEventArgs.HideDevice(41588), out result.logID);
			dictionary.TryGetValue(StreamEventArgs.HideDevice(42998), out result.queryHeader);
			string editionText = string.Empty;
			if (dictionary.TryGetValue(StreamEventArgs.HideDevice(43409), out editionText))
			{
				Enum.TryParse<LicenseStatusMode>(editionText, out result.agu);
			}
			return result;
		}
	}
}
