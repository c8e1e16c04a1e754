/*
 * Replaces the base save with a JSON writer: Save runs the inherited Transform and then writes the
 * transformed document to Stream as indented UTF-8 JSON, without calling the base Save.
 * WriteElementToJson walks the tree recursively and turns each element into an array, an object or
 * a scalar value. The root element's own name is not written.
 */
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using Newtonsoft.Json;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation.Json
{
  public class ConfigurationExporter : Transformation.ConfigurationExporter
  {
    public ConfigurationExporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings,
      Mapping mapping, CancellationToken cancellationToken = default(CancellationToken))
      : base(deviceService, stream, offsetSettings, mapping, cancellationToken)
    {
    }

    protected override void Save(XmlDocument exportDocument)
    {
      Transform(exportDocument);
      SaveToJson(exportDocument);
    }

    protected virtual void SaveToJson(XmlDocument exportDocument)
    {
      ReportProgressChanged(ProgressMessages.Save, null, InformationLevel.Default, 0);
      // The last argument leaves Stream open after the writer is disposed, so the caller keeps
      // ownership of it.
      using (StreamWriter textWriter = new StreamWriter(Stream, Encoding.UTF8, DefaultBufferSize, true))
      using (JsonTextWriter writer = new JsonTextWriter(textWriter))
      {
        writer.Formatting = Newtonsoft.Json.Formatting.Indented;
        WriteElementToJson(exportDocument.DocumentElement, writer);
      }
    }

    protected void WriteElementToJson(XmlElement element, JsonWriter writer)
    {
      // Write arrays
      if (element.ChildNodes.Count > 0 && element.Attributes.Count == 0 && element.ChildNodes[0].Name == Common.ElementNames.ArrayItem)
      {
        // Only the first child's name is checked, and an element with any attribute is never
        // written as an array.
        writer.WriteStartArray();

        foreach (XmlElement childElement in element.ChildNodes)
          WriteElementToJson(childElement, writer);

        writer.WriteEndArray();
        return;
      }

      // Write objects
      if (element.ChildNodes.Count > 0
        || element.Attributes.Count != 1
        || (element.Attributes.Count == 1 && !element.HasAttribute("value")))
      {
        // An element with children, with no attributes, or with attributes other than a lone value
        // becomes an object. Only children become properties, so a childless element ends up as an
        // empty object.
        writer.WriteStartObject();

        // Every child node is cast to XmlElement, so the tree must hold only elements.
        foreach (XmlElement childElement in element.ChildNodes)
        {
          // Write properties
          writer.WritePropertyName(childElement.Name);
          WriteElementToJson(childElement, writer);
        }   

        writer.WriteEndObject();
        return;
      }

      // Write values
      string value = element.GetAttributeValue("value");
      {
        // Reached only for a childless element whose single attribute is value.
        long longValue;
        // Integers are tried first, so 42 is written as 42 and not 42.0; 1.5 fails here and is
        // written as a double; anything else, an empty value included, is written as a string.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue))
        {
          writer.WriteValue(longValue);
          return;
        }

        double doubleValue;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
        {
          writer.WriteValue(doubleValue);
          return;
        }

        writer.WriteValue(value);
      }
    }

    public static class ProgressMessages
    {
      public const string Save = "Saving device configuration as JSON document...";
    }
  }
}
