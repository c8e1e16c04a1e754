using System.Diagnostics.CodeAnalysis;
using System.IO;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway886
{
    /// <summary>
    /// Represents a configuration exporter to export to a XML serialized configuration file stream.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ConfigurationExporter : Processors.ConfigurationExporter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationExporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationExporter(IDeviceService deviceService, Stream stream, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : this(deviceService, stream, Common.OffsetSettings, cancellationToken)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationExporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="offsetSettings">The offset settings.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationExporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : base(deviceService, stream, offsetSettings, cancellationToken)
        { }
    }
}
