using System.IO;

namespace Utils
{
    public static class FileNameExtensions
    {
        /// <summary>
        /// Rebuilds a file name from the parts between invalid file name characters,
        /// keeps the directory when a path is given and appends the extension when it is missing.
        /// </summary>
        /// <param name="fileOrDirectory"></param>
        /// <param name="extension"></param>
        /// <param name="isPath"></param>
        /// <returns></returns>
        public static string ToValidFileName(this string fileOrDirectory, string extension, bool isPath)
        {
            string initialFileName;
            if (isPath)
            {
                // When isPath is set, only the last segment is cleaned. The directory part is kept
                // as given.
                initialFileName = Path.GetFileName(fileOrDirectory);
            }
            else
            {
                initialFileName = fileOrDirectory;
            }

            var fileName = OutlineContextStubResolver.HideDevice(initialFileName.Split(Path.GetInvalidFileNameChars()));
            if (isPath)
            {
                fileName = Path.Combine(Path.GetDirectoryName(fileOrDirectory), fileName);
            }

            if (!string.IsNullOrEmpty(extension))
            {
                // The check is case-sensitive, so ".TXT" does not count as ending in ".txt".
                if (!fileName.EndsWith(extension))
                {
                    fileName = PathTableStubResolver.HideDevice(fileName, extension);
                }
            }

            return fileName;
        }

        /// <summary>
        /// Replaces invalid file name characters with "-"
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string ReplaceInvalidFileNameChars(string fileName)
        {
            // Each invalid character becomes '-', so the length is kept: "a:b" gives "a-b".
            var invalidChars = Path.GetInvalidFileNameChars();
            for (var i = 0; i < invalidChars.Length; i++)
            {
                var invalidChar = invalidChars[i];
                fileName =  fileName.Replace(invalidChar, '-');
            }

            return fileName;
        }

    }
}
