using System.Diagnostics.CodeAnalysis;
using System.Xml;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Properties;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway716
{
    /// <summary>
    /// A static class that contains values, that would be duplicate in multiple places else.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class Common
    {
        /// <summary>
        /// Gets the ModbusGateway716 mapping.
        /// </summary>
        /// <value>The ModbusGateway716 mapping.</value>
        public static Mapping Mapping
        {
            get
            {
                // A new mapping is parsed from the embedded resource on every access, so callers
                // do not share a mapping instance.
                XmlDocument mappingDocument = new XmlDocument();
                mappingDocument.LoadXml(Resources.ModbusGateway716Mapping);
                return new Mapping(mappingDocument);
            }
        }

        /// <summary>
        /// Gets the offset settings.
        /// </summary>
        /// <value>The offset settings.</value>
        public static OffsetSettings[] OffsetSettings
        {
            get
            {
                // Three ranges follow, in the order given by offset settings index 0, 1 and 2;
                // mapping setters and the index checks on import refer to these positions.
                return new[]
                {
                    new OffsetSettings(0x000E, 0x0021, 0x04, 0x05, 0x00),

                    // Modbus data points
                    // 43 - 94217
                    new OffsetSettings(0x002B, 0x17009, 0x00000178, 0xA, 7),

                    // Modbus converters
                    // 94218 - 99217
                    new OffsetSettings(0x17009 + 1, 0x18391, 0x32, 0xA, 0)
                };
            }
        }
    }
}
