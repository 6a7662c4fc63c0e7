using System.Xml.Serialization;

namespace CoreLib
{
    /// <summary>
    /// XML data for one target of a legacy workspace.
    /// </summary>
    public class XmlFileTree
    {
        [XmlAttribute("IP")]
        public string IP { get; set; }

        [XmlAttribute("Dns")]
        public string Dns { get; set; }

        [XmlAttribute("TargetName")]
        public string TargetName { get; set; }

        [XmlAttribute("WorkspaceDataFile")]
        public string WorkspaceDataFile { get; set; }

        [XmlAttribute("UniqueID")]
        public string UniqueID { get; set; }

        [XmlAttribute("TargetPaused")]
        public bool TargetPaused { get; set; }

        /// <summary>
        /// Set after load from the workspace's list of visible IDs.
        /// </summary>
        [XmlIgnore]
        public bool IsVisible { get; set; }

        /// <summary>
        /// The session ID the target is imported under: its unique ID.
        /// </summary>
        public string HideDevice()
        {
            return UniqueID;
        }
    }
}
