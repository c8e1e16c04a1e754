using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;

using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.EventArgs;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors
{
    /// <summary>
    /// Represents the basis of an import or export processor, which transfers parameter values from
    /// and to a device.
    /// </summary>
    public abstract class Processor : IDisposable
    {
        #region Properties

        /// <summary>
        /// Gets the device service, which is used to communicate with the device.
        /// </summary>
        public IDeviceService DeviceService
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the offset settings.
        /// </summary>
        public ReadOnlyCollection<OffsetSettings> OffsetSettings
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the target stream.
        /// </summary>
        public Stream Stream
        {
            get;
            protected set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Executes the current operation.
        /// </summary>
        public abstract void Execute();

        /// <summary>
        /// Releases all the resources used by the current-instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the offset settings index, which allows to use the specified parameter index with the given
        /// <see cref="OffsetSettings"/>
        /// </summary>
        /// <param name="parameterIndex">
        /// The parameter index.
        /// </param>
        /// <returns>
        /// The offset settings index.
        /// </returns>
        protected int GetOffsetSettingsIndex(int parameterIndex)
        {
            // The first range that contains the index wins, so overlapping ranges resolve to the
            // earlier entry. The returned position refers to the null-filtered list, and the
            // importer must receive the same list in the same order.
            for (int i = 0; i < OffsetSettings.Count; i++)
            {
                if (parameterIndex >= OffsetSettings[i].MinimumParameterIndex && parameterIndex <= OffsetSettings[i].MaximumParameterIndex)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Gets the parameter with the given index and checks whether it is accessible on the device.
        /// </summary>
        /// <param name="index">
        /// The index of the parameter.
        /// </param>
        /// <returns>
        /// The requested parameter if it is accessible, otherwise <c>null</c>.
        /// </returns>
        protected Parameter GetParameter(int index)
        {
            Parameter parameter = DeviceService.GetParameter(index);

            if (parameter == null)
            {
                ReportProgressChanged(ProgressMessages.ParameterWithIndexNotFound, new object[] { index }, InformationLevel.Warning);
            }

            return parameter;
        }

        /// <summary>
        /// Gets the parameter with the given reference identifier and checks whether it is accessible
        /// on the device.
        /// </summary>
        /// <param name="referenceId">
        /// The reference identifier of the parameter.
        /// </param>
        /// <returns>
        /// The requested parameter if it is accessible, otherwise <c>null</c>.
        /// </returns>
        protected Parameter GetParameter(string referenceId)
        {
            Parameter parameter = DeviceService.GetParameter(referenceId);

            if (parameter == null)
            {
                ReportProgressChanged(ProgressMessages.ParameterWithReferenceIdNotFound, new object[] { referenceId }, InformationLevel.Warning);
            }

            return parameter;
        }

        /// <summary>
        /// Called while the progress of import or export operation has been changed.
        /// </summary>
        [ExcludeFromCodeCoverage]
        protected virtual void OnProgressChanged(ProgressChangedEventArgs arguments)
        {
            ProgressChanged?.Invoke(this, arguments);
        }

        /// <summary>
        /// Reports a change of the progress, which can be handled by a progress changed event.
        /// </summary>
        protected void ReportProgressChanged(string message, object[] messageArguments = null,
            InformationLevel informationLevel = InformationLevel.Default, int indention = 0,
            int? progressPercentage = null, bool flushMessage = false)
        {
            if (progressPercentage.HasValue)
            {
                // When no percentage is passed, the last reported percentage is repeated in the
                // event.
                this.progressPercentage = progressPercentage.Value;

                // A two-element range rescales 0..100 into that sub-range. For example, 50% with a
                // range of 20 and 60 reports 40.
                if (ProgressPercentageRange != null && ProgressPercentageRange.Length == 2)
                {
                    this.progressPercentage =
                        (int)Math.Round(this.progressPercentage / (double)100 * (ProgressPercentageRange[1] - ProgressPercentageRange[0]) + ProgressPercentageRange[0]);
                }
            }

            messageArguments = messageArguments ?? new object[0];
            // Messages are always passed through string.Format, so literal braces in a message or
            // its arguments would need escaping.
            message = string.Format(CultureInfo.InvariantCulture, message, messageArguments);

            // Each indention level adds TabSize (4) spaces in front of the message.
            OnProgressChanged(new ProgressChangedEventArgs(new string(' ', indention * TabSize) + message, informationLevel, this.progressPercentage, flushMessage));
        }

        /// <summary>
        /// Handles the after read parameter event of the device service.
        /// </summary>
        private void DeviceServiceAfterReadParametersEventHandler(object sender, System.EventArgs e)
        {
            ReportProgressChanged(ProgressMessages.AfterReadParameters, flushMessage: true);
        }

        /// <summary>
        /// Handles the before read parameter event of the device service.
        /// </summary>
        private void DeviceServiceBeforeReadParametersEventHandler(object sender, System.EventArgs e)
        {
            ReportProgressChanged(ProgressMessages.BeforeReadParameters, flushMessage: true);
        }

        #endregion

        #region Fields

        /// <summary>
        /// Defines the default buffer size.
        /// </summary>
        public const int DefaultBufferSize = 4096;

        /// <summary>
        /// Defines the tab size.
        /// </summary>
        protected const int TabSize = 4;

        /// <summary>
        /// Defines the progress percentage.
        /// </summary>
        private int progressPercentage;

        #endregion

        #region Nested Types

        /// <summary>
        /// Represents XPath selector constants for the parsing of the static export and import documents.
        /// </summary>
        protected static class XPathSelectors
        {
            #region Fields

            /// <summary>
            /// Defines the XPath element selector for all elements with the given name.
            /// </summary>
            public const string AllElementsWithName = "//{0}";

            /// <summary>
            /// Defines the XPath element selector for all elements with the name "set" or the attribute
            /// "index" or "relativeOffset".
            /// </summary>
            public static string AllSettersIndexesAndRelativeOffsets
            {
                get
                {
                    // The set elements and the indexed or offset elements are selected together,
                    // so the importer processes them in one document-order pass.
                    return $"//{ElementNames.Setter}|//*[@{AttributeNames.Index}]|//*[@{AttributeNames.RelativeOffset}]";
                }
            }

            #endregion
        }

        /// <summary>
        /// Represents attribute name constants for the parsing of the static export and import documents.
        /// </summary>
        public static class AttributeNames
        {
            #region Fields

            /// <summary>
            /// Defines the base index attribute name.
            /// </summary>
            public const string BaseIndex = "baseIndex";

            /// <summary>
            /// Defines the base index type attribute name.
            /// </summary>
            public const string BaseIndexType = "baseIndexType";

            /// <summary>
            /// Defines the parameter index attribute name.
            /// </summary>
            public const string Index = "index";

            /// <summary>
            /// Defines the offset settings index attribute name.
            /// </summary>
            public const string OffsetSettingsIndex = "offsetSettingsIndex";

            /// <summary>
            /// Defines the relative offset attribute name.
            /// </summary>
            public const string RelativeOffset = "relativeOffset";

            /// <summary>
            /// Defines the element value attribute name.
            /// </summary>
            public const string Value = "value";

            public const string AccessType = "accessType";
			#endregion
		}

        /// <summary>
        /// Represents element name constants for the parsing of the static export and import documents.
        /// </summary>
        public static class ElementNames
        {
            #region Fields

            /// <summary>
            /// Defines the device type element name.
            /// </summary>
            public const string DeviceType = "device_type";

            /// <summary>
            /// Defines the header element name.
            /// </summary>
            public const string Header = "header";

            /// <summary>
            /// Defines the index element name.
            /// </summary>
            public const string Index = "index";

            /// <summary>
            /// Defines the manufacturer element name.
            /// </summary>
            public const string Manufacturer = "manufacturer";

            /// <summary>
            /// Defines the root element name.
            /// </summary>
            public const string Root = "parameters";

            /// <summary>
            /// Defines the setter element name.
            /// </summary>
            public const string Setter = "set";

            /// <summary>
            /// Defines the version element name.
            /// </summary>
            public const string Version = "version";

            #endregion
        }

        /// <summary>
        /// Represents progress message constants for the user interface.
        /// </summary>
        public static class ProgressMessages
        {
            #region Fields

            /// <summary>
            /// Defines the progress message, which is displayed after the current parameter values have been
            /// read.
            /// </summary>
            public const string AfterReadParameters = "Parameters have been read.";

            /// <summary>
            /// Defines the progress message, which is displayed before the current parameter values will be
            /// read.
            /// </summary>
            public const string BeforeReadParameters = "Reading parameters...";

            /// <summary>
            /// Defines the progress message, which is displayed while a parameter with the specified index
            /// was not found.
            /// </summary>
            public const string ParameterWithIndexNotFound = "Parameter {0} not found.";

            /// <summary>
            /// Defines the progress message, which is displayed while a parameter with the specified
            /// reference identifier was not found.
            /// </summary>
            public const string ParameterWithReferenceIdNotFound = "Parameter \"{0}\" not found.";

            #endregion
        }

        #endregion

        /// <summary>
        /// Gets or sets the cancellation token, which is used to cancel a running import and that is passed to the
        /// current processor delegate.
        /// </summary>
        protected CancellationToken CancellationToken
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the progress percentage range, that specifies the range of parents to report from.
        /// </summary>
        protected virtual int[] ProgressPercentageRange
        {
            get;
            set;
        }

        #region Events

        /// <summary>
        /// Occurs, when the progress of import or export operation has been changed.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        #endregion

        /// <summary>
        /// Creates a new instance of a processor using the specified ETS setup driver and stream.
        /// </summary>
        /// <param name="deviceService">
        /// The device service which is used to communicate with the device.
        /// </param>
        /// <param name="stream">
        /// The target stream, into which the export data is written and from which the import data
        /// is read.
        /// </param>
        /// <param name="offsetSettings">
        /// The offset settings, which are used for the reduction of the output size.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token, which is used to cancel a running import and that is passed to the processor delegate.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="deviceService"/> is a null reference.</para>
        /// <para>-or-</para>
        /// <para><paramref name="stream"/> is a null reference.</para>
        /// </exception>
        protected Processor(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, CancellationToken cancellationToken = default)
        {
            ArgumentChecker.CheckNull(deviceService, nameof(deviceService));
            ArgumentChecker.CheckNull(stream, nameof(stream));

            DeviceService = deviceService;
            Stream = stream;
            CancellationToken = cancellationToken;

            DeviceService.BeforeReadParameters += DeviceServiceBeforeReadParametersEventHandler;
            DeviceService.AfterReadParameters += DeviceServiceAfterReadParametersEventHandler;

            // Null entries are removed before the list is wrapped. Positions in the list, which
            // are written to files as offsetSettingsIndex, count only the non-null entries.
            offsetSettings = offsetSettings ?? new OffsetSettings[0];
            offsetSettings = Array.FindAll(offsetSettings, x => x != null);
            OffsetSettings = new ReadOnlyCollection<OffsetSettings>(offsetSettings);
        }

        /// <summary>
        /// Releases all the resources used by the current-instance.
        /// </summary>
        [ExcludeFromCodeCoverage]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the processor also disposes the stream passed in, so the caller must
                // not use it afterwards.
                Stream.Dispose();
                DeviceService.BeforeReadParameters -= DeviceServiceBeforeReadParametersEventHandler;
                DeviceService.AfterReadParameters -= DeviceServiceAfterReadParametersEventHandler;
            }
        }
    }
}
