// Stand-in for the Base32 helpers: Wiry.Base32's z-base-32 encoding (session IDs from Guids) and
// Utils.Utilidors' Base32 (the stored SMTP password), both handing the work to SimpleBase.
namespace Wiry.Base32
{
	public sealed class Base32Encoding
	{
		public static readonly Base32Encoding ZBase32 = new Base32Encoding();

		/// <summary>z-base-32 text of the bytes, without padding.</summary>
		public string GetString(byte[] bytes) => SimpleBase.Base32.ZBase32.Encode(bytes);
	}
}

namespace Utils
{
	public static class Utilidors
	{
		/// <summary>RFC 4648 Base32 text of the bytes.</summary>
		public static string EncodeBase32(byte[] bytes) => SimpleBase.Base32.Rfc4648.Encode(bytes);

		public static byte[] DecodeBase32(string text) => SimpleBase.Base32.Rfc4648.Decode(text);
	}
}
