/*
 * One target entry of a summary, mapped from the XML attributes TargetID, HostID and IP. It
 * appears in BitmapInvoker.Targets, while workspace-level targets use XmlFileTree instead.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CoreLib
{
    public class EditorSet
    {
        #region Variable delcarations
        private string targetId;
        [XmlAttribute("TargetID")]
        public string TargetID
        {
            get { return targetId; }
            set { targetId = value; }
        }

        private string hostId;
        [XmlAttribute("HostID")]
        public string HostID
        {
            get { return hostId; }
            set { hostId = value; }
        }

        /// <summary>
        /// Stays null when the IP attribute is absent.
        /// </summary>
        private string ip = null;
        [XmlAttribute("IP")]
        public string IP
        {
            get { return ip; }
            set { ip = value; }
        }
        #endregion
    }
}
