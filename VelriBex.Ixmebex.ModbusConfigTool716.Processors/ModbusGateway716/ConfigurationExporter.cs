using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway716
{
    /// <summary>
    /// Represents a configuration exporter to export to a XML serialized configuration file stream.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ConfigurationExporter : Transformation.Json.ConfigurationExporter
    {
        /// <summary>
        /// Gets the elements to remove XPath selectors (implements <see cref="RemoveUnnessaryElements(XmlDocument)"/>).
        /// </summary>
        /// <value>The elements to remove XPath selectors.</value>
        protected override string[] RemoveUnnessaryElementsXPathSelectors
        {
            get
            {
                return new[]
                {
                    /*
                       <dataPoint>
                         <datapoint_type value="disabled" />
                         ...
                       <dataPoint>

                     or

                       <converter>
                         <datapoint_type_input value="disabled" />
                         <description value="" />
                         ...
                       <converter> 
                     */
                    XPathSelectors.AllDisabledDataPointsAndConverters,
                    /* 
                       <dataPointsPage>
                         <index value="*" />
                         <description_for_this_page value="" />
                       </dataPointsPage>
                    */
                    XPathSelectors.AllEmptyDataPointsPages,
                    XPathSelectors.AllEmptyElements
                };
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationExporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationExporter(IDeviceService deviceService, Stream stream, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : this(deviceService, stream, Common.OffsetSettings, Common.Mapping, cancellationToken)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationExporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="offsetSettings">The offset settings.</param>
        /// <param name="mapping">The mapping to map the exported configuration XML document.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationExporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : base(deviceService, stream, offsetSettings, mapping, cancellationToken)
        { }

        /// <summary>
        /// Maps the setter element.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="setterMapping">The setter mapping.</param>
        protected override void MapSetterElement(XmlElement element, Mapping.Setter setterMapping)
        {
            // Only the setter for offset settings index 0 without a base index type gathers the
            // slave elements.
            if (setterMapping.OffsetSettingsIndex == 0 && setterMapping.BaseIndexType == null)
            {
                /*
                * This converts
                *
                * <root>
                *   <slave_1> ... </slave_1>
                *   <slave_2> ... </slave_2>
                * </root>
                *
                * to
                *
                * <root>
                *   <slaves> ... </slaves>
                * </root>
                */

                XmlElement slavesElement = null;
                XmlDocument exportDocument = element.OwnerDocument;
                // Slave elements are collected into a list first because moving them under the new
                // parent would change the selection while iterating.
                System.Collections.Generic.List<XmlElement> slaveElements = exportDocument.DocumentElement.SelectNodes(XPathSelectors.ModbusSettingsSlaves).OfType<XmlElement>().ToList();
                foreach (XmlElement slaveElement in slaveElements)
                {
                    // The pattern allows exactly one digit, so "slave_1" to "slave_9" match and
                    // "slave_10" does not.
                    if (SlaveElementNameExpression.IsMatch(slaveElement.Name))
                    {
                        if (slavesElement == null)
                        {
                            // The container is inserted at the position of the first matching
                            // slave, keeping the document order.
                            slavesElement = exportDocument.CreateElement(ElementNames.Slaves);
                            slaveElement.ParentNode.InsertBefore(slavesElement, slaveElement);
                        }
                        slavesElement.AppendChild(slaveElement);
                    }
                }
            }
            base.MapSetterElement(element, setterMapping);
        }

        /// <summary>
        /// Removes the unnessary elements.
        /// </summary>
        /// <param name="exportDocument">The export document.</param>
        protected override void RemoveUnnessaryElements(XmlDocument exportDocument)
        {
            // Converter blocks are renamed to the name of the block setter of offset settings
            // index 2 before the base removal, so the removal selectors that look for converters
            // find them.
            string convertersMappedElementName = Mapping.GetSetter(2, BaseIndexType.Block).MappedElementName;

            System.Collections.Generic.List<XmlElement> elements = exportDocument.DocumentElement.SelectNodes(XPathSelectors.AllConverters).OfType<XmlElement>().ToList();
            foreach (XmlElement element in elements)
            {
                element.Rename(convertersMappedElementName);
            }

            base.RemoveUnnessaryElements(exportDocument);
        }

        /// <summary>
        /// A list of element names used within this class.
        /// </summary>
        public static class ElementNames
        {
            /// <summary>
            /// The slaves element name.
            /// </summary>
            public const string Slaves = "slaves";
        }

        /// <summary>
        /// The Regex expression to identify slave block elements.
        /// </summary>
        protected static Regex SlaveElementNameExpression = new Regex("^slave_[0-9]{1}$", RegexOptions.Compiled);

        /// <summary>
        /// A list of XPath selectors used within this class.
        /// </summary>
        protected static class XPathSelectors
        {
            /// <summary>
            /// The XPath selector pattern that will select all converters.
            /// </summary>
            public const string AllConverters = "//*[starts-with(name(), 'converters_')]";
            /// <summary>
            /// The XPath selector pattern that will select all disabled data points and converters.
            /// </summary>
            public const string AllDisabledDataPointsAndConverters = "//dataPoint/datapoint_type[@value='disabled']/parent::*|//converter/datapoint_type_input[@value='disabled' and ./../description[@value='']]/parent::*";
            /// <summary>
            /// The XPath selector pattern that will select all empty elements.
            /// </summary>
            public const string AllEmptyElements = "//*[not(node()) and not(@*)]";
            /// <summary>
            /// The XPath selector pattern that will select all empty data points pages.
            /// </summary>
            public const string AllEmptyDataPointsPages = "//dataPointsPage[count(./*) = 2 and description_for_this_page/@value = '']";
            /// <summary>
            /// The XPath selector pattern that will select all modbus settings slaves.
            /// </summary>
            public const string ModbusSettingsSlaves = "modbus_settings/*[starts-with(name(), 'slave_')]";
        }
    }
}
