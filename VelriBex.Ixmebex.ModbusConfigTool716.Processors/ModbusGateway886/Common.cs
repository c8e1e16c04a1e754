using System.Xml;

using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Properties;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway886
{
    /// <summary>
    /// Represents the common constants and methods for the processors of the device 8860297.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
    public static class Common
    {
        /// <summary>
        /// Gets the device processor mapping for the constants of device 8860297.
        /// </summary>
        public static Mapping Mapping
        {
            get
            {
                // Each access parses the resource again and returns a new Mapping.
                var mappingDocument = new XmlDocument();
                mappingDocument.LoadXml(Resources.ModbusGateway886Mapping);
                return new Mapping(mappingDocument);
            }
        }

        /// <summary>
        /// Gets the offset settings for the device 8860297.
        /// </summary>
        public static OffsetSettings[] OffsetSettings
        {
            get
            {
                // The two ranges are adjacent and each covers a whole number of blocks. The first
                // has 96024 - 125 + 1 = 95900 = 25 * 3836 parameters; the second has 5000 = 10 *
                // 500 and no block parameters, so all of its offsets are object-relative. The
                // order of the entries is stored in exported files.
                return new[]
                    {
                        new OffsetSettings(125, 96024, 383, 10, 6),
                        new OffsetSettings(96025, 101024, 50, 10, 0)
                    };
            }
        }
    }
}
