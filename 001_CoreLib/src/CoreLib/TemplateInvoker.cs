/*
 * Loads a workspace document made of targets and summaries. The raw text is cleaned and wrapped in
 * a fixed template, parsed with DTDs ignored and no resolver, and then deserialized with
 * XmlSerializer. Targets without a TargetName are dropped. Next, a nested element chain must
 * exist, or DatabaseSettings is thrown. Ids are then collected from elements whose kind attribute
 * passes MemoryAttribute.HideDevice, and each target and summary is flagged visible when its
 * UniqueID is among them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Linq;
using System.IO;

namespace CoreLib
{
    [XmlRoot("Workspace")]
    public class TemplateInvoker
    {
        #region Variable declarations

        public TemplateInvoker() { }

        /// <summary>
        /// Its items are deserialized as XmlFileTree, not EditorSet; the loader relies on
        /// TargetName, UniqueID and IsVisible being present.
        /// </summary>
        private List<XmlFileTree> targets;
        [XmlArrayItem("Target")]
        [XmlArray("Targets")]
        public List<XmlFileTree> Targets
        {
            get { return targets; }
            set { targets = value; }
        }

        private List<BitmapInvoker> summaries;
        [XmlArrayItem("Summary")]
        [XmlArray("Summaries")]
        public List<BitmapInvoker> Summaries
        {
            get { return summaries; }
            set { summaries = value; }
        }
        #endregion

        public static TemplateInvoker HideDevice(string xml)
        {
            var reg = new XmlSerializer(typeof(TemplateInvoker));
            // Removes every occurrence of a fixed substring before the text is wrapped.
            var text = xml.Replace(StreamEventArgs.HideDevice(4457), "");

            // this is to standardize all of the documents in to one node. Seems hacky, but whatever. 
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
            System.Xml.Linq.XDocument document;
            // The cleaned text is inserted into a format template, so the template must hold a
            // single {0} placeholder.
            using (var reader = XmlReader.Create(new StringReader(string.Format(StreamEventArgs.HideDevice(4534), text)), settings))
            {
                document = System.Xml.Linq.XDocument.Load(reader);
            }

            // Deserializes from the XDocument's reader rather than from the raw text, so the
            // wrapped and cleaned form is what gets mapped.
            var workspace = (TemplateInvoker)reg.Deserialize(document.CreateReader());

            // prune out any unwanted elements (ones that don't have valid data)
            int removedItemCount = workspace.Targets.RemoveAll((x) => string.IsNullOrEmpty(x.TargetName));

            // A missing element anywhere along this chain leaves null through the ?. operators,
            // which leads to the throw below.
            var visibilityNode = document.Element(StreamCollection.HideDevice(StreamEventArgs.HideDevice(4587)))?.Element(StreamCollection.HideDevice(StreamEventArgs.HideDevice(4606)));
            if (visibilityNode == null)
            {
                throw new DatabaseSettings();
            }

            var visibilityRoot = document.Element(StreamCollection.HideDevice(StreamEventArgs.HideDevice(4587)))?.Element(StreamCollection.HideDevice(StreamEventArgs.HideDevice(4606)));
            // The path walks four element levels and keeps only elements whose kind attribute
            // passes the check. It then takes another attribute and drops null or empty values.
            var visibleIds = visibilityRoot?.Elements(StreamCollection.HideDevice(StreamEventArgs.HideDevice(4623)))?.Elements(StreamCollection.HideDevice(StreamEventArgs.HideDevice(4632)))?.Elements(StreamCollection.HideDevice(StreamEventArgs.HideDevice(4632)))?.Where((x) =>
            {
                var kind = x.Attribute(StreamCollection.HideDevice(StreamEventArgs.HideDevice(76394)))?.Value;
                return MemoryAttribute.HideDevice(kind, StreamEventArgs.HideDevice(42975));
            })?.Select((x) => x.Attribute(StreamCollection.HideDevice(StreamEventArgs.HideDevice(76409)))?.Value)?.Where((x) => !string.IsNullOrEmpty(x))?.ToArray() ?? MemoryConverter.keywordsInitialized;

            // go build our visibility status
            foreach (var target in workspace.Targets)
            {
                // Contains is an exact match, and since empty ids were filtered out, a target with
                // a null UniqueID stays hidden.
                target.IsVisible = visibleIds.Contains(target.UniqueID);
            }

            foreach (var summary in workspace.Summaries)
            {
                // Summaries use the same id list, so a summary and a target that share an id are
                // both visible.
                summary.IsVisible = visibleIds.Contains(summary.UniqueID);
            }

            return workspace;
        }

    }


}
