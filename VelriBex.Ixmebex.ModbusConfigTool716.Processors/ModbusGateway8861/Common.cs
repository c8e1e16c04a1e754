/*
 * Supplies the default mapping and offset settings that the gateway exporter and importers pass to
 * their base classes.
 */
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861
{
  [ExcludeFromCodeCoverage]
  public static class Common
  {
    public static Mapping Mapping
    {
      get {
        // Each read parses the embedded mapping resource again and returns a new Mapping.
        XmlDocument document = new XmlDocument();
        document.LoadXml(Properties.Resources.ModbusGateway8861Mapping);
        return new Mapping(document);
      }
    }

    public static OffsetSettings[] OffsetSettings
    {
      get {
        // A new two-entry array is built on every read.
        return new[] { new OffsetSettings(125, 96024, 383, 10, 6), 
          new OffsetSettings(96025, 101024, 50, 10, 0) };
      }
    }
  }
}
