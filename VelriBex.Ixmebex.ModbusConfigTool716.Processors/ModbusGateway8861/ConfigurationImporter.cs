/*
 * Default JSON importer for the gateway. The short constructor supplies the mapping and offset
 * settings from Common, and all loading and back-transformation is inherited unchanged from the
 * generic JSON importer.
 */
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation.Json;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861
{
  /// <summary>
  /// Default import.
  /// </summary>
  [ExcludeFromCodeCoverage]
  public class ConfigurationImporter : Transformation.Json.ConfigurationImporter
  {
    /// <summary>
    /// Common.Mapping parses the embedded resource again on each construction.
    /// </summary>
    public ConfigurationImporter(IDeviceService deviceService, Stream stream, CancellationToken cancellationToken = default(CancellationToken))
      : this(deviceService, stream, Common.OffsetSettings, Common.Mapping, cancellationToken)
    {
    }

    public ConfigurationImporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping,
      CancellationToken cancellationToken = default(CancellationToken))
      : base(deviceService, stream, offsetSettings, mapping, cancellationToken)
    {
    }
  }
}
