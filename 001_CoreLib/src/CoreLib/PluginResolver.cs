/*
 * Builds ZIP archives in memory and returns their bytes, one text entry per name, each compressed
 * with the fastest setting.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CoreLib
{
	public static class PluginResolver
	{
		public static byte[] HideDevice(string entryName, string content)
		{
			using (var buffer = new System.IO.MemoryStream())
			{
				// leaveOpen is true so the buffer can still be read after the archive is disposed.
				// Disposing the archive first writes its directory into the buffer.
				using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
				{
					using (Stream entryStream = archive.CreateEntry(entryName, CompressionLevel.Fastest).Open())
					using (StreamWriter writer = new StreamWriter(entryStream)) writer.Write(content);
				}
				return buffer.ToArray();
			}
		}
		/// <summary>
		/// Entries alternate name and content: ("a.txt", "x", "b.txt", "y") gives two files.
		/// </summary>
		public static byte[] JoinBookmark(params string[] entries)
		{
			using (var buffer = new System.IO.MemoryStream())
			{
				using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
				{
					for (int i = 0; i < entries.Length; i += 2)
					{
						using (Stream entryStream = archive.CreateEntry(entries[i], CompressionLevel.Fastest).Open()) using (StreamWriter writer = new StreamWriter(entryStream)) writer.Write(entries[i + 1]);
					}
				}
				return buffer.ToArray();
			}
		}
	}
}
