/*
 * Holds one summary entry of a workspace, as read by XmlSerializer. The scalar values come from
 * attributes, and the time graphs and targets come from nested wrapper elements.
 * TemplateInvoker.HideDevice sets IsVisible after deserialization by matching UniqueID against the
 * collected visible ids.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CoreLib
{
    public class BitmapInvoker
    {
        // start of variable delcarations
        private Int32 timeGraphTime = 0;
        /// <summary>
        /// Keeps its default of 0 when the TimeGraphTime attribute is absent.
        /// </summary>
        [XmlAttribute("TimeGraphTime")]
        public Int32 TimeGraphTime
        {
            get { return timeGraphTime; }
            set { timeGraphTime = value; }
        }

        private string summaryCaption;
        [XmlAttribute("SummaryCaption")]
        public string SummaryCaption
        {
            get { return summaryCaption; }
            set { summaryCaption = value; }
        }
        
        /// <summary>
        /// A plain count read from the AllTargets attribute; nothing shown checks it against
        /// Targets.Count.
        /// </summary>
        private Int32 allTargets = 0;
        [XmlAttribute("AllTargets")]
        public Int32 AllTargets
        {
            get { return allTargets; }
            set { allTargets = value; }
        }

        private string uniqueId;
        /// <summary>
        /// TemplateInvoker.HideDevice matches this value exactly against the visible ids, so a null
        /// or empty id never counts as visible.
        /// </summary>
        [XmlAttribute("UniqueID")]
        public string UniqueID
        {
            get { return uniqueId; }
            set { uniqueId = value; }
        }

        private bool isVisible;
        /// <summary>
        /// Has no XmlAttribute, so XmlSerializer maps it as a child element rather than an
        /// attribute; any value read that way is overwritten after loading.
        /// </summary>
        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }
        // end of variable delcarations

        private List<DatabaseOptions> timeGraphs;
        /// <summary>
        /// Read from a TimeGraphs element whose items are TimeGraph elements.
        /// </summary>
        [XmlArrayItem("TimeGraph")]
        [XmlArray("TimeGraphs")]
        public List<DatabaseOptions> TimeGraphs
        {
            get { return timeGraphs; }
            set { timeGraphs = value; }
        }

        private List<EditorSet> targets;
        [XmlArrayItem("Target")]
        [XmlArray("Targets")]
        public List<EditorSet> Targets
        {
            get { return targets; }
            set { targets = value; }
        }

    }
}
