/*
 * One time-graph entry of a summary, mapped from the XML attributes HostID, IPAddress and Visible.
 * It appears in BitmapInvoker.TimeGraphs.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CoreLib
{
    public class DatabaseOptions
    {

        private string hostId = null;
        [XmlAttribute("HostID")]
        public string HostID
        {
            get { return hostId; }
            set { hostId = value; }
        }

        private string ipAddress = null;
        [XmlAttribute("IPAddress")]
        public string IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        /// <summary>
        /// Visible is an Int32 rather than a bool, and it stays 0 when the attribute is absent.
        /// </summary>
        private Int32 visible = 0;
        [XmlAttribute("Visible")]
        public Int32 Visible
        {
            get { return visible; }
            set { visible = value; }
        }
    }
}
