using System.Diagnostics.CodeAnalysis;
using System.IO;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway716
{
    /// <summary>
    /// Represents a configuration importer to import from a XML serialized configuration file stream.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ConfigurationImporter : Transformation.Json.ConfigurationImporter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationImporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationImporter(IDeviceService deviceService, Stream stream, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : this(deviceService, stream, Common.OffsetSettings, Common.Mapping, cancellationToken)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationImporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="offsetSettings">The offset settings to read blocks from one or many devices.</param>
        /// <param name="mapping">The mapping to map the imported XML document back to the exported XML document.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationImporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : base(deviceService, stream, offsetSettings, mapping, cancellationToken)
        { }
    }
}
