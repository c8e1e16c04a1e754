using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Xml;

using Knx.Ets.Sdk;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Exceptions;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors
{
    /// <summary>
    /// Represents an import processor, which writes all parameter values of an import file to a
    /// device.
    /// </summary>
    public class ConfigurationImporter : Processor
    {
        #region Properties


        /// <summary>
        /// Gets or sets a value indicating whether to restore parameter default values in ETS before import of configuration.
        /// </summary>
        public bool RestoreParameterDefaultValues
        {
            // When this is true, the device defaults are restored before any value from the file
            // is written. Parameters not in the file then keep their defaults instead of their
            // previous values.
            get;
            set;
        }

        #endregion

        #region Constructors and Destructor

        /// <summary>
        /// Creates a new instance of an import processor using the specified ETS setup driver and parameters for validation.
        /// </summary>
        /// <param name="deviceService">
        /// The device service for the access to the device.
        /// </param>
        /// <param name="stream">
        /// The stream, from which the import data is read.
        /// </param>
        /// <param name="offsetSettings">
        /// The offset settings, which are used for the enlargement of the file.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token, which is used to cancel a running import and that is passed to the current processor delegate.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="deviceService"/> is a null reference.</para>
        /// <para>-or-</para>
        /// <para><paramref name="stream"/> is a null reference.</para>
        /// </exception>
        public ConfigurationImporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, CancellationToken cancellationToken = default) :
            base(deviceService, stream, offsetSettings, cancellationToken)
        {
        }

        #endregion

        #region Methods

        /// <inheritdoc/>
        public override void Execute()
        {
            // The logger is null-checked here only; every later call assumes it is set.
            logger?.Info("Execute configuration import");
            Stopwatch executionStopwatch = Stopwatch.StartNew();

            CancellationToken.ThrowIfCancellationRequested();

            ReportProgressChanged(ProgressMessages.StartExecution, progressPercentage: 0, flushMessage: true);

            // The document is loaded before defaults are restored, so an unreadable file leaves
            // the device unchanged.
            XmlDocument importDocument = Load();

            if (RestoreParameterDefaultValues)
            {
                logger.Info("Restore default parameter values");
                DeviceService.RestoreParameterDefaultValues(CancellationToken);
            }

            // This setter state is rebuilt from the set elements in document order. It mirrors the
            // current* fields the exporter used when writing them.
            BaseIndexType? baseIndexType = null;
            int? baseIndex = null;
            int? offsetSettingsIndex = null;
            OffsetSettings offsetSettings = null;

            int progressPercentage;

            int index = 0;

            // An XPath union returns nodes in document order. Each set element is therefore read
            // before the parameters that follow it.
            XmlNodeList xmlNodeList = importDocument.DocumentElement.SelectNodes(
                XPathSelectors.AllSettersIndexesAndRelativeOffsets);
            foreach (XmlElement importElement in xmlNodeList)
            {
                //prepare a Stopwatch to measure each loop iteration
                var elementStopwatch = Stopwatch.StartNew();
                logger.DebugFormat("Process XmlElement {0}", importElement.OuterXml);

                CancellationToken.ThrowIfCancellationRequested();


                // The percentage is taken before the increment and counts set elements as well.
                // The division runs only inside the loop, so an empty list never divides by zero.
                progressPercentage = index * 100 / xmlNodeList.Count;
                index++;

                try
                {
                    if (importElement.Name == ElementNames.Setter)
                    {
                        // A set element carries either an offset settings index or a base index
                        // type with base index, matching the two kinds of setter the exporter
                        // writes. An out-of-range offset settings index throws here.
                        if (importElement.HasAttribute(AttributeNames.OffsetSettingsIndex))
                        {
                            offsetSettingsIndex = importElement.GetAttributeValue<int>(AttributeNames.OffsetSettingsIndex);
                            offsetSettings = OffsetSettings[offsetSettingsIndex.Value];
                        }
                        else if (importElement.HasAttribute(AttributeNames.BaseIndexType))
                        {
                            baseIndexType = importElement.GetAttributeValue<BaseIndexType>(AttributeNames.BaseIndexType);
                            baseIndex = importElement.GetAttributeValue<int>(AttributeNames.BaseIndex);
                        }
                        // A set element writes nothing to the device; it only changes the state
                        // used by later elements.
                        continue;
                    }

                    int parameterIndex = -1;

                    // An absolute index is used as it stands and ignores the current setter state.
                    if (importElement.HasAttribute(AttributeNames.Index))
                    {
                        parameterIndex = importElement.GetAttributeValue<int>(AttributeNames.Index);

                        ReportProgressChanged(ProgressMessages.ImportParameterWithIndex,
                            new object[] { parameterIndex }, InformationLevel.Default, 0, progressPercentage);
                    }
                    else
                    {
                        // A relative offset without prior setters cannot be resolved, so the
                        // import fails instead of guessing a base.
                        if (offsetSettings == null)
                        {
                            throw new InvalidOperationException(
                                $"No offset settings have been set via <{ElementNames.Setter} {AttributeNames.OffsetSettingsIndex}=\"index\" />.");
                        }

                        if (!baseIndexType.HasValue)
                        {
                            throw new InvalidOperationException(
                                $"No base index type has been set via <{ElementNames.Setter} {AttributeNames.BaseIndexType}=\"base-index-type\" />.");
                        }

                        int relativeOffset = importElement.GetAttributeValue<int>(AttributeNames.RelativeOffset);

                        if (baseIndexType == BaseIndexType.Block)
                        {
                            // This reverses the exporter's encoding. For example, with the first
                            // settings in Common, block 1 and offset 3 give 125 + 3836 + 3 = 3964.
                            parameterIndex = offsetSettings.GetParameterIndexForBlock(baseIndex.Value, relativeOffset);
                        }
                        else
                        {
                            parameterIndex = offsetSettings.GetParameterIndexForObject(baseIndex.Value, relativeOffset);
                        }

                        // The range check catches a base index or offset that points outside the
                        // offset settings range it claims to use.
                        if (parameterIndex < offsetSettings.MinimumParameterIndex ||
                            parameterIndex > offsetSettings.MaximumParameterIndex)
                        {
                            throw new InvalidOperationException(
                                $"The calculated index {parameterIndex} is " +
                                "outside of the valid bounds for the current offset settings " +
                                $"[{offsetSettings.MinimumParameterIndex}..{offsetSettings.MaximumParameterIndex}]. " +
                                "Please check the last block or object index.");
                        }

                        ReportProgressChanged(ProgressMessages.ImportParameterWithBaseIndexAndRelativeOffset,
                            new object[] { parameterIndex, offsetSettingsIndex, baseIndexType, baseIndex, relativeOffset }, InformationLevel.Default, 0, progressPercentage);
                    }

                    Parameter parameter = GetParameter(parameterIndex);
                    logger.DebugFormat("Got Parameter for xml element {0}", parameter);

                    // Elements marked with an accessType of Read are skipped, as are parameters
                    // the device does not know. A warning was already reported for the unknown
                    // ones.
                    if (parameter == null ||
						importElement.GetAttribute(AttributeNames.AccessType) == AccessType.Read.ToString())
                    {
                        continue;
                    }

                    object parameterValue = null;

                    // Without a value attribute, the parameter is set to null; this mirrors
                    // exported parameters whose value was null.
                    if (importElement.HasAttribute(AttributeNames.Value))
                    {
                        parameterValue = importElement.GetAttributeValue(AttributeNames.Value, parameter.Type);
                    }

                    logger.DebugFormat("Set parameter value to {0}", parameterValue);
                    DeviceService.SetParameterValue(parameter, parameterValue);
                    elementStopwatch.Stop();
                    logger.DebugFormat("Setting Parameter value took {0} milliseconds", elementStopwatch.ElapsedMilliseconds);
                }
                catch (Exception exception)
                {
                    executionStopwatch.Stop();
                    elementStopwatch.Stop();
                    logger.InfoFormat("Execution took {0} seconds until Exception", executionStopwatch.Elapsed.TotalSeconds);

                    // Any failure is wrapped with the element path, so the user can locate the
                    // offending element in the file. Parameters written before the failure stay
                    // written.
                    throw new ExecuteException("An error occured while importing the configuration (see the current path/inner exception for more details).",
                        GetElementPath(importElement), exception);
                }
                elementStopwatch.Stop();
                logger.Debug($"loop of one element took {elementStopwatch.ElapsedMilliseconds} milliseconds");
            }

            ReportProgressChanged(ProgressMessages.ExecutionCompleted, progressPercentage: 100, flushMessage: true);
            executionStopwatch.Stop();
            logger.InfoFormat("Execution took {0} seconds", executionStopwatch.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Gets a unique element and element name identifier.
        /// </summary>
        /// <param name="element">
        /// The element, for which the unique element and element name identifier will be
        /// returned.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="element"/> is a null reference.
        /// </exception>
        protected virtual string GetElementIdentifier(XmlElement element)
        {
            // The position in brackets distinguishes same-named siblings, such as the elements
            // produced by two separators with equal text.
            XmlElement parentElement = element.ParentNode as XmlElement;
            if (parentElement != null)
            {
                int index = parentElement.IndexOfByName(element, false);
                if (index > -1)
                {
                    return $".{element.Name}[{index}]";
                }
            }

            // The root and any element without a usable position get no bracket index.
            return $".{element.Name}";
        }

        /// <summary>
        /// Gets a unique identifier path for the specified element.
        /// </summary>
        /// <param name="element">
        /// The element, for which the identifier path will be returned.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="element"/> is a null reference.
        /// </exception>
        protected string GetElementPath(XmlElement element)
        {
            var elementKeys = new List<string>();

            while (element != null)
            {
                elementKeys.Add(GetElementIdentifier(element));
                element = element.ParentNode as XmlElement;
            }

            // After the reversal the first key is the document element. The Join below starts at 1
            // to drop it, and TrimStart removes the leading dot of the remaining path.
            elementKeys.Reverse();
            return string.Join(string.Empty, elementKeys.ToArray(), 1, elementKeys.Count - 1).TrimStart('.');
        }

        /// <summary>
        /// Loads the import document using the current stream.
        /// </summary>
        protected virtual XmlDocument Load()
        {
            ReportProgressChanged(ProgressMessages.Load, flushMessage: true);

            var importDocument = new XmlDocument();
            // The stream is read from its current position.
            importDocument.Load(Stream);
            return importDocument;
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Represents progress message constants for the user interface.
        /// </summary>
        public static class ProgressMessages
        {
            #region Fields

            /// <summary>
            /// Defines the progress message, which is displayed after the import has been completed.
            /// </summary>
            public const string ExecutionCompleted = "Import has been completed.";

            /// <summary>
            /// Defines the progress message, which is displayed while a parameter will be imported relative to another parameter.
            /// </summary>
            public const string ImportParameterWithBaseIndexAndRelativeOffset =
                "Importing parameter {0} (from {1}-{2}-{3}:{4})...";

            /// <summary>
            /// Defines the progress message, which is displayed while a parameter will be imported.
            /// </summary>
            public const string ImportParameterWithIndex = "Importing parameter {0}...";

            /// <summary>
            /// Defines the progress message, which is displayed while the import document is loaded.
            /// </summary>
            public const string Load = "Loading device configuration...";

            /// <summary>
            /// Defines the progress message, which is displayed in the beginning of the execution.
            /// </summary>
            public const string StartExecution = "Importing device configuration...";

            #endregion
        }

        #endregion

        #region Fields
        /// <summary>
        /// The logger is owned by this instance but is not disposed by it.
        /// </summary>
        [SuppressMessage("Usage", "CA2213:Disposable fields should be disposed", Justification = "Not implementable")]
        private readonly Logger logger = new Logger(nameof(ConfigurationImporter));

        #endregion
    }
}
