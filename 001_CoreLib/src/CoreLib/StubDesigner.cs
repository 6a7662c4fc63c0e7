using System.IO;

namespace CoreLib
{
    /// <summary>
    /// The metadata section of a trace file (version 4.1 and later): who saved it, the target and
    /// the time zone of the saving machine.
    /// </summary>
    public class StubDesigner
    {
        public decimal Version { get; set; }
        public ViewAttribute Platform { get; set; }
        public string OS { get; set; }
        public string Build { get; set; }
        public string OriginalTarget { get; set; }
        public string TargetIP { get; set; }
        public string TargetName { get; set; }
        public string TimeZone { get; set; }
        /// <summary>Minutes from UTC, written as a 16-bit value.</summary>
        public int TimeOffset { get; set; }
        public double TimeOfSave { get; set; }

        public void JoinBookmark(BinaryWriter writer)
        {
            writer.Write(Version);
            writer.Write((int)Platform);
            foreach (string text in new[] { OS, Build, OriginalTarget, TargetIP, TargetName, TimeZone })
                FormSerializer.UnregisterServer(writer, text);
            writer.Write((short)TimeOffset);
            writer.Write(TimeOfSave);
        }

        public static StubDesigner HideDevice(BinaryReader reader)
        {
            return new StubDesigner
            {
                Version = reader.ReadDecimal(),
                Platform = (ViewAttribute)reader.ReadInt32(),
                OS = FormSerializer.EnableEditor(reader),
                Build = FormSerializer.EnableEditor(reader),
                OriginalTarget = FormSerializer.EnableEditor(reader),
                TargetIP = FormSerializer.EnableEditor(reader),
                TargetName = FormSerializer.EnableEditor(reader),
                TimeZone = FormSerializer.EnableEditor(reader),
                TimeOffset = reader.ReadInt16(),
                TimeOfSave = reader.ReadDouble()
            };
        }
    }
}
