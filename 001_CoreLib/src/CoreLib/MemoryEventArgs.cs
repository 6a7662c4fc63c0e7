using System.IO;

namespace CoreLib
{
    /// <summary>
    /// The uncompressed header of a trace file: file id byte, header text, format version and the
    /// compression flag. Files before version 4.1 carry the target address and name here.
    /// </summary>
    public class MemoryEventArgs
    {
        public byte FileId { get; set; }
        public string HeaderString { get; set; }
        public decimal FileVersion { get; set; }
        public bool IsCompressed { get; set; }

        public void JoinBookmark(BinaryWriter writer)
        {
            writer.Write(FileId);
            FormSerializer.UnregisterServer(writer, HeaderString);
            writer.Write(FileVersion);
            writer.Write(IsCompressed);
        }

        /// <summary>
        /// Throws InvalidDataException when the id byte or the header text is not the one the
        /// writer puts there.
        /// </summary>
        public static MemoryEventArgs HideDevice(BinaryReader reader, out string targetIP, out string targetName)
        {
            MemoryEventArgs header = new MemoryEventArgs { FileId = reader.ReadByte() };
            header.HeaderString = FormSerializer.EnableEditor(reader);
            if (header.FileId != 255 || header.HeaderString != StreamEventArgs.HideDevice(44229))
                throw new InvalidDataException();
            header.FileVersion = reader.ReadDecimal();
            header.IsCompressed = reader.ReadBoolean();
            targetIP = targetName = null;
            if (ActivitySettings.HideDevice(header.FileVersion, 4.1M))
            {
                targetIP = FormSerializer.EnableEditor(reader);
                targetName = FormSerializer.EnableEditor(reader);
            }
            return header;
        }
    }
}
