/*
 * Reads and appends files while letting other processes keep them open for writing, and walks
 * directory trees upwards. It also offers no-throw variants that turn any failure into an empty
 * string, null or false. The Try and Can methods check File.Exists first, then fall back to the
 * shared readers and catch every exception those raise.
 */
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Linq;

namespace Utils
{
    public static class FileHelper
    {
        public static string ReadAllTextShared(string path)
        {
            // FileShare.ReadWrite lets the read succeed while another handle has the file open for
            // writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }

        public static string ReadAllTextOrEmpty(string path)
        {
            // Never throws: a blank path, a missing file or any read error all give string.Empty,
            // so callers cannot tell them apart from an empty file.
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return string.Empty;
                }

                if (!File.Exists(path))
                {
                    return string.Empty;
                }

                return File.ReadAllText(path);
            }
            catch
            {
                return string.Empty;
            }
        }

        public static byte[] ReadAllBytesShared(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buffer = new byte[fs.Length];
                var numBytesRead = fs.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        public static void AppendLines(string path, IEnumerable<string> lines)
        {
            // FileMode.Append creates the file when it is missing and writes after its current
            // end; other handles may keep reading or writing meanwhile.
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
            {
                foreach (string line in lines)
                {
                    sw.WriteLine(line);
                }
            }
        }

        public static bool CanReadText(string path)
        {
            string textLoadResult;
            // Reads the whole file only to test it; the text is thrown away.
            return TryReadAllText(path, out textLoadResult);
        }

        public static bool CanReadBytes(string path)
        {
            byte[] contentLoadResult;
            return TryReadAllBytes(path, out contentLoadResult);
        }

        [DebuggerStepThrough]
        public static bool TryReadAllText(string path, out string text)
        {
            if (!File.Exists(path))
            {
                text = null;
                return false;
            }
            try
            {
                text = ReadAllTextShared(path);
                return true;
            }
            catch
            {
                text = null;
                return false;
            }
        }

        [DebuggerStepThrough]
        public static bool TryReadAllBytes(string path, out byte[] content)
        {
            if (!File.Exists(path))
            {
                content = null;
                return false;
            }
            try
            {
                content = ReadAllBytesShared(path);
                return true;
            }
            catch
            {
                content = null;
                return false;
            }
        }
        /// <summary>
        /// Climbs levels parents from path, e.g. levels 2 on C:\a\b\c gives C:\a; levels 0 returns
        /// path unchanged.
        /// </summary>
        public static string GetParentDirectory(string path, int levels = 1)
        {
            var result = path;
            for (int i = 0; i < levels; i++)
            {
                result = Directory.GetParent(result).FullName;
            }
            return result;
        }

        public static string FindDirectoryUpwards(string startFolder, string folderName, int levels = 1)
        {
            string currentFolder = startFolder;
            // Inclusive bound: levels 1 checks the subfolders of startFolder and then those of its
            // parent, so levels + 1 folders in all.
            for (int i = 0; i <= levels; i++)
            {
                // Compares only the last path segment, case-sensitively, against folderName and
                // returns the full path of the first subfolder that matches.
                string result = Directory.GetDirectories(currentFolder).FirstOrDefault(x => new DirectoryInfo(x).Name == folderName);
                if (result != null)
                {
                    return result;
                }

                currentFolder = Directory.GetParent(currentFolder).FullName;
            }
            return null;
        }

    }
}
