/*
 * JSON importer for the gateway, built exactly like ConfigurationImporter with the same defaults
 * from Common and no overridden behavior of its own.
 */
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation.Json;
using System.IO;
using System.Threading;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861
{
  public class OldConfigurationImporter : Transformation.Json.ConfigurationImporter
  {
    /// <summary>
    /// The short constructor forwards the Common offset settings and mapping to the full one, which
    /// passes everything to the generic JSON importer.
    /// </summary>
    public OldConfigurationImporter(IDeviceService deviceService, Stream stream, CancellationToken cancellationToken = default(CancellationToken))
      : this(deviceService, stream, Common.OffsetSettings, Common.Mapping, cancellationToken)
    {
    }

    public OldConfigurationImporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping,
      CancellationToken cancellationToken = default(CancellationToken))
      : base(deviceService, stream, offsetSettings, mapping, cancellationToken)
    {
    }
  }
}
