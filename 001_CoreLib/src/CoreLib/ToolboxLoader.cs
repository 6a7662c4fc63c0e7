using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CoreLib
{
    public static class ToolboxLoader
    {
        /// <summary>
        /// Reads the data for a given zip entry from its file.
        /// </summary>
        public static byte[] HideDevice(this ZipFile Zip, ZipEntry ze)
        {
            // The buffer is sized from the entry's uncompressed size. If the stream ends early,
            // the rest stays zero.
            byte[] data = new byte[ze.Size];
            using (Stream ZInputStream = Zip.GetInputStream(ze))
            {
                int offset = 0;
                int read;
                // Read may return fewer bytes than asked for, so this loops until the buffer is
                // full or the stream ends.
                while (offset < data.Length && (read = ZInputStream.Read(data, offset, data.Length - offset)) > 0)
                    offset += read;
            }
            return data;
        }

        /// <summary>
        /// Reads the data from a named file in the given ZipFile.
        /// </summary>
        public static byte[] HideDevice(this ZipFile Zip, string entryName)
        {
            //find the appropriate entry
            var ze = Zip.OfType<ZipEntry>()
                        .FirstOrDefault(i => i.IsFile && string.Equals(i.Name, entryName, StringComparison.InvariantCultureIgnoreCase));
            // Names are matched without regard to case, directories are skipped, and the first
            // match wins.
            if (ze == null)
                throw new ArgumentException("No valid entry named: " + entryName);

            //read and return the data
            return HideDevice(Zip, ze);
        }

        /// <summary>
        /// Reads the data as UTF-8 into a string.
        /// </summary>
        public static string JoinBookmark(this ZipFile Zip, string entryName)
        {
            return Encoding.UTF8.GetString(HideDevice(Zip, entryName));
        }

        public static void EnableEditor(this ZipFile Zip, string entryName, string data)
        {
            EnableEditor(Zip, entryName, Encoding.UTF8.GetBytes(data));
        }
        public static void EnableEditor(this ZipFile Zip, string entryName, byte[] data)
        {
            // The stream must stay open until CommitUpdate, because the data is read from it only
            // at commit.
            using (var ms = new System.IO.MemoryStream(data))
            {
                Zip.BeginUpdate();
                // Adding a name that already exists replaces that entry in the archive.
                Zip.Add(new CommandSet { Stream = ms }, entryName);
                Zip.CommitUpdate();
            }
        }

        public static IEnumerable<ZipEntry> UnregisterServer(this ZipFile Zip)
        {
            // This returns file entries only, skipping directories.
            return Zip.OfType<ZipEntry>().Where(i => i.IsFile);
        }

        /// <summary>
        /// This is the key to the whole thing; the secret for setting things on-the-fly.
        /// This is just a simple class, to encapsulate
        /// a given memory stream (always of the same data of course), as something
        /// which must still conform to the IStaticDataSource required by the lower-level
        /// methods.
        /// </summary>
        class CommandSet : IStaticDataSource
        {
            /// <summary>
            /// GetSource returns this same stream every time it is called. It is not reopened or
            /// rewound.
            /// </summary>
            Stream client;
            public Stream Stream
            {
                get { return client; }
                set { client = value; }
            }



            public Stream GetSource()
            {
                return this.Stream;
            }
        }
    }
}
