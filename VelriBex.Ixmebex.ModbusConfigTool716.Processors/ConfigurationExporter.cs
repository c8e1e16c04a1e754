using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

using VelriBex.Ixmebex.ModbusConfigTool716.Core;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors
{
    /// <summary>
    /// Represents an export processor, which gets all parameter values of an device and saves
    /// them to an export file.
    /// </summary>
    public class ConfigurationExporter : Processor
    {
        #region Constructors and Destructor

        /// <summary>
        /// Creates a new instance of an export processor using the specified ETS setup driver and parameters for validation.
        /// </summary>
        /// <param name="deviceService">
        /// The device service for the access to the device.
        /// </param>
        /// <param name="stream">
        /// The stream, into which the export data is written.
        /// </param>
        /// <param name="offsetSettings">
        /// The offset settings, which are used for the reduction of the output size.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token, which is used to cancel a running export and that is passed to the current processor delegate.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="deviceService"/> is a null reference.</para>
        /// <para>-or-</para>
        /// <para><paramref name="stream"/> is a null reference.</para>
        /// </exception>
        public ConfigurationExporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings,
            CancellationToken cancellationToken = default) :
            base(deviceService, stream, offsetSettings, cancellationToken)
        {
        }

        #endregion

        #region Methods

        /// <inheritdoc/>
        public override void Execute()
        {
            // Cancellation is checked before the device configuration is fetched, so a token that
            // is already cancelled costs no device access.
            CancellationToken.ThrowIfCancellationRequested();

            XmlDocument exportDocument = new XmlDocument();

            // This dynamic configuration is the only source of the channel, block and parameter
            // order that the export follows.
            XmlDocument dynamicConfiguration =
                DeviceService.GetDynamicConfiguration();

            ReportProgressChanged(ProgressMessages.StartExecution, progressPercentage: 0, flushMessage: true);

            // The declaration names UTF-8 to match the encoding XmlDocument.Save writes to a
            // stream by default.
            exportDocument.AppendChild(exportDocument.CreateXmlDeclaration("1.0", Encoding.UTF8.WebName, null));
            exportDocument.AppendChild(exportDocument.CreateElement(ElementNames.Root));

            // The header goes in first so that it always comes before any channel or block element
            // under the root.
            CreateHeader(exportDocument);

            // The total counts the same Channel/ParameterBlock and
            // ChannelIndependentBlock/ParameterBlock children that the loops below visit. If there
            // are none, the loops never reach the division.
            int current = 0;
            int total = dynamicConfiguration.DocumentElement.SelectNodes(DynamicConfiguration.XPathSelectors.AllParameterBlocks).Count;

            foreach (XmlElement channel in dynamicConfiguration.DocumentElement.SelectNodes(DynamicConfiguration.XPathSelectors.AllChannels))
            {
                // Parameter blocks from the channel-independent block sit directly under the root.
                // Each other channel gets its own element, named from its Text in snake case.
                XmlElement channelExportElement = exportDocument.DocumentElement;

                if (channel.Name != DynamicConfiguration.ElementNames.ChannelIndependentBlock)
                {
                    channelExportElement = (XmlElement)channelExportElement.AppendChild(
						exportDocument.CreateElement(channel.GetAttributeValue(DynamicConfiguration.AttributeNames.Text).ConvertToSnakeCase()));
                }

                // ChildNodes can also hold comments, text and other element types. Only
                // ParameterBlock elements are processed, so other nodes are passed over here.
                foreach (XmlElement parameterBlock in channel.ChildNodes.OfType<XmlElement>())
                {
                    CancellationToken.ThrowIfCancellationRequested();

                    if (parameterBlock.Name != DynamicConfiguration.ElementNames.ParameterBlock)
                    {
                        continue;
                    }

                    // The percentage is taken before the increment, so the first block reports 0
                    // and the last reports less than 100. For example, with 4 blocks the reports
                    // are 0, 25, 50 and 75; the final 100 comes after the save.
                    int progressPercentage = current * 100 / total;
                    // Excluded blocks still advance the counter, so the percentage stays in step
                    // with the total.
                    current++;

                    // The name is lowered before the lookup because the exclude list holds
                    // lower-case names only.
                    string parameterBlockName =
                        parameterBlock.GetAttributeValue(DynamicConfiguration.AttributeNames.Name).ToLowerInvariant();

                    if (!ParameterBlockElementExcludeList.Contains(parameterBlockName))
                    {
                        ReportProgressChanged(ProgressMessages.ExportParameterBlock,
                            new[] { parameterBlockName }, InformationLevel.Default, 0, progressPercentage);

                        XmlElement parameterBlockExportElement =
                            (XmlElement)channelExportElement.AppendChild(
								exportDocument.CreateElement(parameterBlock.GetAttributeValue(DynamicConfiguration.AttributeNames.Text).ConvertToSnakeCase()));

                        // Depth 1 indents the parameter messages one level under the block
                        // message.
                        ProcessChildElements(parameterBlock, parameterBlockExportElement, 1);
                    }
                }
            }

            // The document is written to the stream only after every block has been processed. A
            // cancellation during the walk therefore leaves the stream unwritten.
            Save(exportDocument);

            ReportProgressChanged(ProgressMessages.ExecutionCompleted, progressPercentage: 100, flushMessage: true);
        }

        /// <summary>
        /// Saves the specified export document using the current stream.
        /// </summary>
        /// <param name="exportDocument">
        /// The export document, which will be saved.
        /// </param>
        protected virtual void Save(XmlDocument exportDocument)
        {
            // Save is virtual so that a derived processor can change how or where the document is
            // written.
            ReportProgressChanged(ProgressMessages.Save, flushMessage: true);

            exportDocument.Save(Stream);
        }

        /// <summary>
        /// Gets the parameter with the specified reference identifier and adds it to the specified export
        /// folder.
        /// </summary>
        /// <param name="parameterReferenceElement">
        /// The element, which contains the reference identifier of the parameter which will be
        /// added.
        /// </param>
        /// <param name="folderElement">
        /// The folder, into which the XML element with the parameter name and parameter value will be
        /// added.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="parameterReferenceElement"/> is a null reference.</para>
        /// <para>-or-</para>
        /// <para><paramref name="folderElement"/> is a null reference.</para>
        /// </exception>
        private void AddParameter(XmlElement parameterReferenceElement, XmlElement folderElement, int depth)
        {
            // RefId is read before the lookup so that the progress message names the parameter
            // even when the lookup fails.
            string referenceId = parameterReferenceElement.GetAttributeValue(DynamicConfiguration.AttributeNames.ReferenceId);
            ReportProgressChanged(ProgressMessages.ExportParameter, new[] { referenceId }, InformationLevel.Default, depth);

            Parameter parameter = GetParameter(referenceId);
            // Only parameters that exist, are read/write and are active on the device are
            // exported. Every other parameter is skipped without writing an element.
            if (parameter == null || parameter.AccessType != AccessType.ReadWrite || !DeviceService.GetParameterIsActive(parameter))
            {
                return;
            }

            // A null value still produces an element, but without a value attribute.
            object parameterValue = DeviceService.GetParameterValue(parameter);

            XmlElement parameterElement = folderElement.OwnerDocument.CreateElement(parameter.Name);
            if (parameterValue != null)
            {
                parameterElement.SetAttributeValue(AttributeNames.Value, parameterValue);
            }

            // Indexes covered by an offset settings entry are stored as base index plus relative
            // offset. Indexes outside every range keep their absolute index attribute.
            int offsetSettingsIndex = GetOffsetSettingsIndex(parameter.Index);
            if (offsetSettingsIndex >= 0)
            {
                OffsetSettings offsetSettings = OffsetSettings[offsetSettingsIndex];

                // The three current* fields live on the instance and persist across folders. A set
                // element is emitted only when a value changes, and the importer relies on reading
                // them in document order to rebuild each index.
                if (offsetSettingsIndex != currentOffsetSettingsIndex)
                {
                    currentOffsetSettingsIndex = offsetSettingsIndex;
                    // The mapping clears the base index type at every offset settings setter, so
                    // the next parameter always gets a base index setter of its own.
                    currentBaseIndexType = null;
                    currentBaseIndex = null;
                    // The setter is appended before the parameter element, so the importer sees
                    // the new settings before the parameter that needs them.
                    XmlElement indexSetterElement = (XmlElement)folderElement.AppendChild(folderElement.OwnerDocument.CreateElement(ElementNames.Setter));
                    indexSetterElement.SetAttributeValue(AttributeNames.OffsetSettingsIndex, currentOffsetSettingsIndex);
                }

                int baseIndex;
                BaseIndexType baseIndexType;

                // A parameter in a block's own leading parameters is stored against the block
                // index; any other is stored against the object index. With the first settings in
                // Common (minimum 125, 383 per object, 10 objects, 6 per block), index 3964 is
                // block 1, offset 3, and index 902 is object 2, offset 5.
                if (offsetSettings.CheckIsBlockRelative(parameter.Index))
                {
                    baseIndexType = BaseIndexType.Block;
                    baseIndex = offsetSettings.GetBlockIndex(parameter.Index);
                }
                else
                {
                    baseIndexType = BaseIndexType.Object;
                    baseIndex = offsetSettings.GetObjectIndex(parameter.Index);
                }

                // Changing only the type, or only the index, is enough to emit a new setter,
                // because both attributes are always written together.
                if (baseIndexType != currentBaseIndexType || baseIndex != currentBaseIndex)
                {
                    currentBaseIndexType = baseIndexType;
                    currentBaseIndex = baseIndex;

                    // This setter is appended before the parameter element for the same reason as
                    // the offset settings setter.
                    XmlElement baseIndexTypeAndIndexSetterElement = (XmlElement)folderElement.AppendChild(folderElement.OwnerDocument.CreateElement(ElementNames.Setter));
                    baseIndexTypeAndIndexSetterElement.SetAttributeValue(AttributeNames.BaseIndexType, currentBaseIndexType);
                    baseIndexTypeAndIndexSetterElement.SetAttributeValue(AttributeNames.BaseIndex, currentBaseIndex);
                }

                // The relative offset is computed the same way as the base index above, so the
                // importer can reverse it with the matching GetParameterIndexFor method.
                if (currentBaseIndexType == BaseIndexType.Block)
                {
                    parameterElement.SetAttributeValue(AttributeNames.RelativeOffset, offsetSettings.GetBlockRelativeOffset(parameter.Index));
                }
                else
                {
                    parameterElement.SetAttributeValue(AttributeNames.RelativeOffset, offsetSettings.GetObjectRelativeOffset(parameter.Index));
                }
            }
            else
            {
                // An absolute index makes the importer ignore any setter state for this element.
                parameterElement.SetAttributeValue(AttributeNames.Index, parameter.Index);
            }

            // The parameter element is appended last, after any setters it depends on.
            _ = folderElement.AppendChild(parameterElement);
        }

        /// <summary>
        /// Creates the header element with the useful information about the exported configuration. Uses the specified export document to create the element.
        /// </summary>
        /// <param name="exportDocument">
        /// The export document, which is used to create the header element.
        /// </param>
        private void CreateHeader(XmlDocument exportDocument)
        {
            XmlElement headerElement = (XmlElement)exportDocument.DocumentElement.AppendChild(exportDocument.CreateElement(ElementNames.Header));

            // The array holds name/value pairs, so its length must stay even or the i + 1 access
            // below goes out of range.
            string[] headerValues =
            {
                ElementNames.Version, Common.FileFormatVersions.Initial,
                ElementNames.Manufacturer, Common.Manufacturer,
                ElementNames.DeviceType, DeviceService.Name
            };

            for (int i = 0; i < headerValues.Length; i += 2)
            {
                ((XmlElement)headerElement.AppendChild(exportDocument.CreateElement(headerValues[i]))).SetAttribute(AttributeNames.Value, headerValues[i + 1]);
            }
        }

        /// <summary>
        /// Tests the condition in the specified selector element and adds the enclosed parameter
        /// references to the specified export folder if the condition is true.
        /// </summary>
        /// <param name="selectorElement">
        /// The element, which contains the condition that will be tested.
        /// </param>
        /// <param name="folderElement">
        /// The folder, into which the XML elements with the parameter names and parameter values
        /// will be added.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="selectorElement"/> is a null reference.</para>
        /// <para>-or-</para>
        /// <para><paramref name="folderElement"/> is a null reference.</para>
        /// </exception>
        private void EvaluateCondition(XmlElement selectorElement, XmlElement folderElement, int depth)
        {
            // The condition is evaluated against the parameter named by ParamRefId, not against
            // the parameters inside the branch.
            string parameterReferenceId = selectorElement.GetAttributeValue(DynamicConfiguration.AttributeNames.ParameterReferenceId);
            ReportProgressChanged(ProgressMessages.EvaluateCondition, new[] { parameterReferenceId }, InformationLevel.Default, depth);

            Parameter parameter = GetParameter(parameterReferenceId);
            // If the controlling parameter is missing or inactive, the whole when branch is
            // skipped, and so are all parameters in it.
            if (parameter == null || !DeviceService.GetParameterIsActive(parameter))
            {
                return;
            }

            // Only the first when child is considered; its cast assumes it is present.
            XmlElement conditionElement = (XmlElement)selectorElement.SelectSingleNode(DynamicConfiguration.ElementNames.Condition);

            string test = conditionElement.GetAttributeValue(DynamicConfiguration.AttributeNames.ConditionTest);
            ReportProgressChanged(ProgressMessages.ConditionTestRead, new object[] { test }, InformationLevel.Default, depth);

            bool result = false;

            // Both the device value and the test operand are compared as unsigned 32-bit integers
            // using invariant parsing.
            uint parameterValue = Convert.ToUInt32(DeviceService.GetParameterValue(parameter), CultureInfo.InvariantCulture);

            // The two-character operators must be tested before their one-character prefixes.
            // Otherwise ">=5" would match ">" and leave "=5" to parse.
            if (test.StartsWith(">="))
            {
                test = test.Remove(0, 2).Trim();
                result = parameterValue >= Convert.ToUInt32(test, CultureInfo.InvariantCulture);
            }
            else if (test.StartsWith(">"))
            {
                test = test.Remove(0, 1).Trim();
                result = parameterValue > Convert.ToUInt32(test, CultureInfo.InvariantCulture);
            }
            else if (test.StartsWith("<="))
            {
                test = test.Remove(0, 2).Trim();
                result = parameterValue <= Convert.ToUInt32(test, CultureInfo.InvariantCulture);
            }
            else if (test.StartsWith("<"))
            {
                test = test.Remove(0, 1).Trim();
                result = parameterValue < Convert.ToUInt32(test, CultureInfo.InvariantCulture);
            }
            else if (test.StartsWith("!="))
            {
                test = test.Remove(0, 2).Trim();
                result = parameterValue != Convert.ToUInt32(test, CultureInfo.InvariantCulture);
            }
            else
            {
                // Without a comparison operator, the test is a space-separated list of allowed
                // values, with an optional leading "=". For example, "=1 3" is true for the values
                // 1 and 3.
                if (test.StartsWith("="))
                {
                    test = test.Remove(0, 1).Trim();
                }

                result = Array.ConvertAll(test.Split(' '), x => Convert.ToUInt32(x.Trim(), CultureInfo.InvariantCulture)).Contains(parameterValue);
            }

            ReportProgressChanged(ProgressMessages.ConditionTestEvaluated, new object[] { parameterValue, result }, InformationLevel.Default, depth);

            if (!result)
            {
                return;
            }

            // Nested content is processed one indentation level deeper, and into the same folder
            // as the selector.
            ProcessChildElements(conditionElement, folderElement, depth + 1);
        }

        /// <summary>
        /// Processes the child elements of the specified element and adds the contained parameters
        /// to the specified export folder.
        /// </summary>
        /// <param name="element">
        /// The element, which contains the reference identifier of the parameter which will be
        /// added.
        /// </param>
        /// <param name="folderElement">
        /// The folder, into which the XML elements with the parameter names and parameter values
        /// will be added.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="element"/> is a null reference.</para>
        /// <para>-or-</para>
        /// <para><paramref name="folderElement"/> is a null reference.</para>
        /// </exception>
        private void ProcessChildElements(XmlElement element, XmlElement folderElement, int depth)
        {
            // Each titled separator starts a new folder under the original folder, not under the
            // previous separator's folder. The following parameters are added to that new folder.
            XmlElement parentFolderElement = folderElement;

            foreach (XmlNode childNode in element.ChildNodes)
            {
                CancellationToken.ThrowIfCancellationRequested();

                if (childNode.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                XmlElement childElement = (XmlElement)childNode;

                // Only separators without a UIHint, or with an empty one, create a folder.
                // Separators with a UIHint do not match any branch below and are ignored.
                if (childElement.Name == DynamicConfiguration.ElementNames.ParameterSeparator &&
                   (!childElement.HasAttribute(DynamicConfiguration.AttributeNames.UIHint) || string.IsNullOrEmpty(childElement.GetAttributeValue(DynamicConfiguration.AttributeNames.UIHint))))
                {
                    string text = childElement.GetAttributeValue(DynamicConfiguration.AttributeNames.Text);
                    // A separator without text creates no folder, so the following parameters stay
                    // in the current folder.
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }

                    // The folder name is the separator text converted to snake case. Two
                    // separators with the same text produce two sibling elements with the same
                    // name.
                    folderElement = (XmlElement)parentFolderElement.AppendChild(parentFolderElement.OwnerDocument.CreateElement(text.ConvertToSnakeCase()));
                    continue;
                }

                if (childElement.Name == DynamicConfiguration.ElementNames.ParameterReference)
                {
                    AddParameter(childElement, folderElement, depth);
                }
                else if (childElement.Name == DynamicConfiguration.ElementNames.Selector)
                {
                    // Selectors are evaluated in document order between parameter references,
                    // which keeps the setter sequence consistent with the element order.
                    EvaluateCondition(childElement, folderElement, depth);
                }
            }
        }

        #endregion

        #region Fields


        /// <summary>
        /// Defines the parameter block element exclude list.
        /// </summary>
        private static readonly string[] ParameterBlockElementExcludeList =
        {
            "device_description"
        };

        #endregion

        #region Nested Types

        /// <summary>
        /// Represents constants related to the parsing of the dynamic configuration.
        /// </summary>
        protected static class DynamicConfiguration
        {
            #region Nested Types

            /// <summary>
            /// Represents XPath selector constants for the dynamic configuration.
            /// </summary>
            public static class XPathSelectors
            {
                #region Fields

                /// <summary>
                /// Defines the XPath selector for all channel elements.
                /// </summary>
                public static string AllChannels
                {
                    get
                    {
                        return $"{ElementNames.Channel}|{ElementNames.ChannelIndependentBlock}";
                    }
                }

                /// <summary>
                /// Defines the XPath selector for all parameter block elements.
                /// </summary>
                public static string AllParameterBlocks
                {
                    get
                    {
                        return $"{ElementNames.Channel}/{ElementNames.ParameterBlock}|{ElementNames.ChannelIndependentBlock}/{ElementNames.ParameterBlock}";
                    }
                }

                #endregion
            }

            /// <summary>
            /// Represents attribute name constants for the parsing of the dynamic configuration.
            /// </summary>
            public static class AttributeNames
            {
                #region Fields

                /// <summary>
                /// Defines the condition test attribute name.
                /// </summary>
                public const string ConditionTest = "test";

                /// <summary>
                /// Defines the element name attribute name.
                /// </summary>
                public const string Name = "Name";

                /// <summary>
                /// Defines the parameter reference identifier attribute name.
                /// </summary>
                public const string ParameterReferenceId = "ParamRefId";

                /// <summary>
                /// Defines the parameter type attribute name.
                /// </summary>
                public const string ParameterType = "ParameterType";

                /// <summary>
                /// Defines the reference identifier name.
                /// </summary>
                public const string ReferenceId = "RefId";

                /// <summary>
                /// Defines the text attribute name.
                /// </summary>
                public const string Text = "Text";

                /// <summary>
                /// Defines the UI hint attribute name.
                /// </summary>
                public const string UIHint = "UIHint";

                #endregion
            }

            /// <summary>
            /// Represents element name constants for the parsing of the dynamic configuration.
            /// </summary>
            public static class ElementNames
            {
                #region Fields

                /// <summary>
                /// Defines the channel element name.
                /// </summary>
                public const string Channel = "Channel";

                /// <summary>
                /// Defines the channel independent block element name.
                /// </summary>
                public const string ChannelIndependentBlock = "ChannelIndependentBlock";

                /// <summary>
                /// Defines the condition element name.
                /// </summary>
                public const string Condition = "when";

                /// <summary>
                /// Defines the parameter block element name.
                /// </summary>
                public const string ParameterBlock = "ParameterBlock";

                /// <summary>
                /// Defines the dynamic parameter reference element name.
                /// </summary>
                public const string ParameterReference = "ParameterRefRef";

                /// <summary>
                /// Defines the parameter separator element name.
                /// </summary>
                public const string ParameterSeparator = "ParameterSeparator";

                /// <summary>
                /// Defines the parameter reference selector element name.
                /// </summary>
                public const string Selector = "choose";

                #endregion
            }

            #endregion
        }

        /// <summary>
        /// Represents progress message constants for the user interface.
        /// </summary>
        public static class ProgressMessages
        {
            #region Fields

            /// <summary>
            /// Defines the progress message, which is displayed while the condition test has been evaluated.
            /// </summary>
            public const string ConditionTestEvaluated = "Condition test for value {0} evaluated to: {1}";

            /// <summary>
            /// Defines the progress message, which is displayed while the condition test has been read.
            /// </summary>
            public const string ConditionTestRead = "Condition test is: \"{0}\"";

            /// <summary>
            /// Defines the progress message, which is displayed while a condition is evaluated.
            /// </summary>
            public const string EvaluateCondition = "Evaluating condition for parameter \"{0}\"...";

            /// <summary>
            /// Defines the progress message, which is displayed after the export has been completed.
            /// </summary>
            public const string ExecutionCompleted = "Export has been completed.";

            /// <summary>
            /// Defines the progress message, which is displayed while a parameter will be exported.
            /// </summary>
            public const string ExportParameter = "Exporting parameter \"{0}\"...";

            /// <summary>
            /// Defines the progress message, which is displayed while a block is being exported.
            /// </summary>
            public const string ExportParameterBlock = "Exporting parameter block \"{0}\"...";

            /// <summary>
            /// Defines the progress message, which is displayed while the export document is saved.
            /// </summary>
            public const string Save = "Saving device configuration...";

            /// <summary>
            /// Defines the progress message, which is displayed in the beginning of the execution.
            /// </summary>
            public const string StartExecution = "Exporting device configuration...";

            #endregion
        }

        #endregion

        #region Private variables

        /// <summary>
        /// These fields carry the last emitted setter state for the whole export run. They start
        /// null, so the first offset-relative parameter always emits both setters.
        /// </summary>
        private int? currentBaseIndex;
        private BaseIndexType? currentBaseIndexType;
        private int? currentOffsetSettingsIndex;

        #endregion
    }
}
