/*
 * Reads a JSON configuration from Stream into an XML document shaped like the one the JSON
 * exporter writes, then hands it to the inherited TransformBack. The root is always named
 * parameters. Each object or array becomes an element named after its property, or the ArrayItem
 * name when it has none, as array members do. Each scalar becomes an element whose value attribute
 * holds its text. For example, {"a":[1,2]} becomes a parameters root holding a, which holds two
 * ArrayItem elements with values 1 and 2.
 */
using Knx.Ets.Sdk;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Exceptions;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation.Json
{
  public class ConfigurationImporter : Transformation.ConfigurationImporter
  {
    /// <summary>
    /// Used only to log the start of Load.
    /// </summary>
    private readonly Logger logger = new Logger("ConfigurationImporter");

    public ConfigurationImporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping,
      CancellationToken cancellationToken = default(CancellationToken))
      : base(deviceService, stream, offsetSettings, mapping, cancellationToken)
    {
    }

    protected override XmlDocument Load()
    {
      logger.Info("Load xml document");
      XmlDocument configDocument = LoadFromJson();
      TransformBack(configDocument);

      return configDocument;
    }

    protected virtual XmlDocument LoadFromJson()
    {
      ReportProgressChanged(ProgressMessages.Load, null, InformationLevel.Default, 0);

      // Load
      XmlDocument importDocument = new XmlDocument();
      // Reading always starts from the beginning, so Stream must be seekable.
      Stream.Seek(0, SeekOrigin.Begin);
      // Detects a byte order mark, falls back to UTF-8 and leaves Stream open when disposed. The
      // JSON reader keeps date-like strings as plain strings instead of turning them into dates.
      using (StreamReader reader = new StreamReader(Stream, Encoding.UTF8, true, DefaultBufferSize, true))
      using (JsonTextReader jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None })
      {
        string propertyName = null;
        XmlElement element = null;
        try
        {
          // element tracks the current nesting level: opening tokens step down into a new element
          // and closing tokens step back up to its parent.
          while (jsonReader.Read())
          {
            // A property name waits for the next token, which creates the element with that name
            // and then clears it.
            if (jsonReader.TokenType == JsonToken.PropertyName)
              propertyName = (string)jsonReader.Value;
            else if (jsonReader.TokenType == JsonToken.StartObject || jsonReader.TokenType == JsonToken.StartArray)
            {
              // The first object or array becomes the root, whatever its shape.
              if (importDocument.DocumentElement == null)
                element = (XmlElement)importDocument.AppendChild(importDocument.CreateElement("parameters"));
              else
              {
                if (string.IsNullOrEmpty(propertyName))
                  propertyName = Common.ElementNames.ArrayItem;

                element = (XmlElement)element.AppendChild(importDocument.CreateElement(propertyName));
                propertyName = null;
              }
            }
            else if (jsonReader.TokenType == JsonToken.EndObject || jsonReader.TokenType == JsonToken.EndArray)
              element = element.ParentNode as XmlElement;
            else
            {
              // Plain values without a property name are array items, named like the objects above.
              XmlElement valueElement = (XmlElement)element.AppendChild(importDocument.CreateElement(string.IsNullOrEmpty(propertyName) ? Common.ElementNames.ArrayItem : propertyName));
              // Convert.ToString turns a JSON null into an empty value, and true into "True".
              // Derived importers may convert the value first.
              ConvertAndSetValueAttribute(valueElement, jsonReader.Value);
              propertyName = null;
            }
          }

          // Empty input yields no tokens and therefore no root.
          if (importDocument.DocumentElement == null)
            throw new InvalidOperationException("No root XML element has been loaded.");
        }
        catch (Exception e)
        {
          // Only JSON syntax errors are wrapped, with the reader's path as ItemPath so the failing
          // item can be found; other exceptions, including the one above, are rethrown unchanged.
          if (e is JsonReaderException)
            throw new ExecuteException("An error occured while importing the configuration (see the current path/inner exception for more details).",
              ((JsonReaderException)e).Path, e);
          else
            throw;
        }
      }

      return importDocument;
    }

    protected virtual void ConvertAndSetValueAttribute(XmlElement valueElement, object value)
    {
      // The invariant culture keeps the decimal point, so 1.5 becomes "1.5" on every system.
      valueElement.SetAttribute("value", Convert.ToString(value, CultureInfo.InvariantCulture));
    }
    
    public static class ProgressMessages
    {
      public const string Load = "Loading device configuration from JSON document...";
    }
  }
}
