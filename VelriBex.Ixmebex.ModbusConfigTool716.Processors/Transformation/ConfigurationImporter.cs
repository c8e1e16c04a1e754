using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using VelriBex.Ixmebex.ModbusConfigTool716.Core;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Exceptions;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation
{
    /// <summary>
    /// Represents a configuration importer to import from a XML serialized configuration file stream.
    /// </summary>
    public class ConfigurationImporter : Processors.ConfigurationImporter
    {
        /// <summary>
        /// Gets the mapping for the export.
        /// </summary>
        /// <value>The mapping for the export.</value>
        public Mapping Mapping { get; private set; }

        /// <summary>
        /// The nodes without mapping.
        /// </summary>
        private readonly System.Collections.Generic.List<XmlNode> nodesWithoutMapping = new System.Collections.Generic.List<XmlNode>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationImporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="offsetSettings">The offset settings to read blocks from one or many devices.</param>
        /// <param name="mapping">The mapping to map the imported XML document back to the exported XML document.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationImporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : base(deviceService, stream, offsetSettings, cancellationToken)
        {
            this.Mapping = mapping;
        }

        /// <summary>
        /// Gets the underlying element path of the specified element.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>The inner element path.</returns>
        protected override string GetElementIdentifier(XmlElement element)
        {
            // Array items are identified by their position among siblings of the same name instead
            // of the base identifier, so repeated setter elements under their array parent stay
            // distinct, for example "[2]" for the third item.
            if (this.Mapping != null && element.ParentNode is XmlElement parentElement)
            {
                Mapping.Setter setterMapping = this.Mapping.GetSetter(element.Name, true);
                if (setterMapping != null && setterMapping.ArrayName == parentElement.Name)
                {
                    return string.Format("[{0}]", parentElement.IndexOfByName(element, true));
                }
            }
            // Falls back to the base identifier when there is no mapping, no element parent, or
            // the element is not a setter of its parent array.
            return base.GetElementIdentifier(element);
        }

        /// <summary>
        /// Loads the stream and returns the resulting XML document.
        /// </summary>
        /// <returns>The resulting XML document.</returns>
        protected override XmlDocument Load()
        {
            // The base load must run first so the back transformation works on the parsed document
            // before any caller sees it.
            XmlDocument importDocument = base.Load();
            TransformBack(importDocument);
            return importDocument;
        }

        /// <summary>
        /// Maps the XML elements back.
        /// </summary>
        /// <param name="importDocument">The import document.</param>
        /// <exception cref="VelriBex.Ixmebex.ModbusConfigTool716.Processors.Exceptions.ExecuteException">
        /// No offset settings index has been read.
        /// or
        /// The read offset settings index of the block/object is different from the current offset settings index.
        /// No base index type has been read.
        /// </exception>
        protected virtual void MapElementsBack(XmlDocument importDocument)
        {
            // Without a mapping the document is assumed to be in the device layout already and is
            // left unchanged.
            if (this.Mapping == null)
            {
                return;
            }
            ReportProgressChanged(ProgressMessages.MapElementsBack, null, InformationLevel.Default, 1);
            // Offset settings index and base index type carry state across elements in document
            // order, so a setter must precede the index and value elements that depend on it.
            int? offsetSettingsIndex = null;
            BaseIndexType? baseIndexType = null;
            System.Collections.Generic.Dictionary<string, string> context = new System.Collections.Generic.Dictionary<string, string>();
            // The node list is taken as an array up front because the loop inserts "set" elements
            // and removes "index" elements, which would disturb a live node list.
            XmlNode[] allNodes = importDocument.DocumentElement.SelectNodes(XPathSelectors.AllNodes).OfType<XmlNode>().ToArray();
            InnerLoop(importDocument, ref offsetSettingsIndex, ref baseIndexType, context, allNodes);
            // Elements that found no value mapping in the first pass are visited again with the
            // state and context left by the whole document, so mappings that need later context
            // can still resolve.
            if (this.nodesWithoutMapping.Count > 0)
            {
                InnerLoop(importDocument, ref offsetSettingsIndex, ref baseIndexType, context, this.nodesWithoutMapping.ToArray());
                // Cleared so a later call does not reprocess nodes from this document.
                this.nodesWithoutMapping.Clear();
            }
        }

        /// <summary>
        /// Loops over the specified nodes and applies the mapping rules.
        /// </summary>
        /// <param name="importDocument">The import document.</param>
        /// <param name="offsetSettingsIndex">Index of the offset settings.</param>
        /// <param name="baseIndexType">Type of the base index.</param>
        /// <param name="context">The context.</param>
        /// <param name="allNodes">All nodes.</param>
        private void InnerLoop(XmlDocument importDocument, ref int? offsetSettingsIndex, ref BaseIndexType? baseIndexType, System.Collections.Generic.Dictionary<string, string> context, XmlNode[] allNodes)
        {
            foreach (XmlNode node in allNodes)
            {
                // The document element itself is skipped; only descendants are mapped.
                if (node.NodeType == XmlNodeType.Element && node.ParentNode != importDocument)
                {
                    XmlElement element = (XmlElement)node;
                    Mapping.Setter setterMapping = this.Mapping.GetSetter(element.Name, true);
                    if (setterMapping != null)
                    {
                        // A setter with a base index type must belong to the offset settings index
                        // chosen by the last setter without one, otherwise the import is rejected.
                        if (setterMapping.BaseIndexType.HasValue)
                        {
                            if (offsetSettingsIndex != setterMapping.OffsetSettingsIndex)
                            {
                                throw new ExecuteException("The read offset settings index of the block/object is different from the current offset settings index.", GetElementPath(element));
                            }
                            baseIndexType = setterMapping.BaseIndexType;
                        }
                        else
                        {
                            // A setter without a base index type selects the offset settings index
                            // and emits a "set" element before itself so that later processing
                            // sees the switch in place.
                            offsetSettingsIndex = setterMapping.OffsetSettingsIndex;
                            XmlElement offsetSettingsIndexSetter = (XmlElement)element.ParentNode.InsertBefore(importDocument.CreateElement("set"), element);
                            offsetSettingsIndexSetter.SetAttributeValue("offsetSettingsIndex", offsetSettingsIndex);
                        }
                    }
                    else if (element.Name == "index")
                    {
                        // An index element is only valid after both an offset settings index and a
                        // base index type have been set by earlier setters.
                        if (offsetSettingsIndex == null)
                        {
                            throw new ExecuteException("No offset settings index has been read.", GetElementPath(element));
                        }
                        if (baseIndexType == null)
                        {
                            throw new ExecuteException("No base index type has been read.", GetElementPath(element));
                        }
                        XmlElement baseIndexSetter = (XmlElement)element.ParentNode.InsertBefore(importDocument.CreateElement("set"), element);
                        baseIndexSetter.SetAttributeValue("baseIndexType", baseIndexType);
                        // The file index is one-based and the stored base index zero-based, so a
                        // value of 1 becomes base index 0.
                        baseIndexSetter.SetAttributeValue("baseIndex", element.GetAttributeValue<int>("value") - 1);
                        // The index element is replaced by the "set" element inserted before it.
                        element.ParentNode.RemoveChild(element);
                    }
                    else
                    {
                        // Context values are recorded before looking up the value mapping, so an
                        // element can take part in selecting its own mapping.
                        if (element.HasAttribute("value") && this.Mapping.ContextElementNames.Contains(element.Name))
                        {
                            context[element.Name] = element.GetAttributeValue("value");
                        }
                        Mapping.Value valueMapping = this.Mapping.GetValue(element.Name, context);
                        if (valueMapping == null)
                        {
                            // A second lookup restricted to the current offset settings index
                            // covers names that only resolve within one offset settings range.
                            valueMapping = this.Mapping.GetValue(element.Name, context, offsetSettingsIndex);
                        }
                        // An element without attributes is treated as a set element and is never
                        // given a value mapping.
                        if (element.Attributes.Count == 0) // indicates set element
                        {
                            valueMapping = null;
                        }
                        if (valueMapping == null)
                        {
                            this.nodesWithoutMapping.Add(element);
                        }
                        else if (valueMapping != null)
                        {
                            // A mapping carries either an absolute index or a relative offset; the
                            // relative offset is assumed to be present when the index is absent.
                            if (valueMapping.Index != null)
                            {
                                element.SetAttributeValue("index", valueMapping.Index.Value);
                            }
                            else
                            {
                                element.SetAttributeValue("relativeOffset", valueMapping.RelativeOffset.Value);
                            }
                            if (valueMapping.ReferencedEnumeration != null)
                            {
                                string elementValue = element.GetAttribute("value");
                                Mapping.EnumerationItem enumerationItem = valueMapping.ReferencedEnumeration.GetItem(elementValue);
                                // Values with no matching enumeration item are kept as written.
                                if (enumerationItem != null)
                                {
                                    element.SetAttributeValue("value", enumerationItem.Value);
                                }
                            }
                            element.SetAttributeValue("accessType", valueMapping.AccessType.ToString());
                            // Context entries used by this mapping are cleared so they do not
                            // influence later unrelated elements.
                            this.Mapping.ClearContext(context, valueMapping);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Transforms the arrays back to setter elements.
        /// </summary>
        /// <param name="importDocument">The import document.</param>
        protected virtual void TransformArraysBackToSetterElements(XmlDocument importDocument)
        {
            if (this.Mapping == null)
            {
                return;
            }
            ReportProgressChanged(ProgressMessages.TransformArraysBackToSetterElements, null, InformationLevel.Default, 1);
            // Array items are renamed to their setter element name from the parent array's name,
            // and this must run before mapping because the mapping looks elements up by name.
            XmlNode[] arrayItemElements = importDocument.DocumentElement.SelectNodes(string.Format(CultureInfo.InvariantCulture, Processor.XPathSelectors.AllElementsWithName, Common.ElementNames.ArrayItem)).OfType<XmlNode>().ToArray();
            foreach (XmlElement arrayItemElement in arrayItemElements)
            {
                Mapping.Setter setterMapping = this.Mapping.GetSetter(arrayItemElement.ParentNode.Name, false);
                if (setterMapping != null)
                {
                    arrayItemElement.Rename(setterMapping.MappedElementName);
                }
            }
        }

        /// <summary>
        /// Transforms the import back.
        /// </summary>
        /// <param name="importDocument">The import document.</param>
        protected virtual void TransformBack(XmlDocument importDocument)
        {
            // The back transformation reports within the first 5 percent; the range is widened to
            // 5 to 100 afterwards for the remaining import.
            this.ProgressPercentageRange = new[] { 0, 5 }; // 5% at time of method call
            ReportProgressChanged(ProgressMessages.StartTransformBack, null, InformationLevel.Default, 0, 0);
            TransformArraysBackToSetterElements(importDocument);
            MapElementsBack(importDocument);
            ReportProgressChanged(ProgressMessages.TransformBackCompleted, null, InformationLevel.Default, 0, 100);
            this.ProgressPercentageRange = new[] { 5, 100 }; // 95% for the rest
        }

        /// <summary>
        /// A list of progress messages that can occur.
        /// </summary>
        public static class ProgressMessages
        {
            /// <summary>
            /// Transforming import back...
            /// </summary>
            public const string StartTransformBack = "Transforming import back...";
            /// <summary>
            /// Transforming arrays back to setter XML elements...
            /// </summary>
            public const string TransformArraysBackToSetterElements = "Transforming arrays back to setter XML elements...";
            /// <summary>
            /// Mapping XML elements back...
            /// </summary>
            public const string MapElementsBack = "Mapping XML elements back...";
            /// <summary>
            /// Back transformation has been completed.
            /// </summary>
            public const string TransformBackCompleted = "Back transformation has been completed.";
        }

        /// <summary>
        /// A list of XPath selectors used within this class.
        /// </summary>
        protected static class XPathSelectors
        {
            /// <summary>
            /// The XPath selector pattern that will select all nodes.
            /// </summary>
            public const string AllNodes = "//*";
        }
    }
}
