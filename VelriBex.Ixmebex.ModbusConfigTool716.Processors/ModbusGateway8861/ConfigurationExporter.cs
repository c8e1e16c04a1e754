/*
 * Exports the gateway configuration as JSON through the generic JSON exporter and adds two
 * gateway-specific reshaping steps. When the setter for offset settings index 0 without a base
 * index type is mapped, the slave_N elements under modbus_settings are gathered into one slaves
 * element. Before the generic removal runs, every converters_ element is renamed to the mapped
 * name of the Block setter for offset settings index 1. The removal then applies three selectors
 * in a fixed order.
 */
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation.Json;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861
{
  [ExcludeFromCodeCoverage]
  public class ConfigurationExporter : Transformation.Json.ConfigurationExporter
  {
    /// <summary>
    /// Matches slave_ followed by exactly one digit: slave_3 matches, slave_12 does not.
    /// </summary>
    protected static Regex SlaveElementNameExpression = new Regex("^slave_[0-9]{1}$", RegexOptions.Compiled);

    /// <summary>
    /// Order matters: each selector is evaluated after the previous removals, so removing disabled
    /// entries first can leave pages and elements empty for the two later selectors to catch.
    /// </summary>
    protected override string[] RemoveUnnessaryElementsXPathSelectors => new[] { XPathSelectors.AllDisabledDataPointsAndConverters,
      XPathSelectors.AllEmptyDataPointsPages, XPathSelectors.AllEmptyElements };

    public ConfigurationExporter(IDeviceService deviceService, Stream stream, CancellationToken cancellationToken = default(CancellationToken))
      : this(deviceService, stream, Common.OffsetSettings, Common.Mapping, cancellationToken)
    {
    }

    public ConfigurationExporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping,
      CancellationToken cancellationToken = default(CancellationToken))
      : base(deviceService, stream, offsetSettings, mapping, cancellationToken)
    {
    }

    protected override void MapSetterElement(XmlElement element, Mapping.Setter setterMapping)
    {
      // Create slaves node
      if (setterMapping.OffsetSettingsIndex == 0 && !setterMapping.BaseIndexType.HasValue)
      {
        XmlElement slavesElement = null;
        XmlDocument document = element.OwnerDocument;
        // The selector is relative to the root, so modbus_settings must be a direct child of it.
        // Once the slaves have been moved it finds none, so later calls change nothing.
        foreach (XmlElement slave in document.DocumentElement.SelectNodes(XPathSelectors.ModbusSettingsSlaves).OfType<XmlElement>().ToList())
          if (SlaveElementNameExpression.IsMatch(slave.Name))
          {
            if (slavesElement == null)
            {
              slavesElement = document.CreateElement(ElementNames.Slaves);
              // Inserted where the first matching slave stood, and the slaves keep their document
              // order inside it.
              slave.ParentNode.InsertBefore(slavesElement, slave);
            }
            slavesElement.AppendChild(slave);
          }
      }

      base.MapSetterElement(element, setterMapping);
    }

    protected override void RemoveUnnessaryElements(XmlDocument exportDocument)
    {
      // Map converter items to general converter items
      string converterConfigurationName = Mapping.GetSetter(1, BaseIndexType.Block).MappedElementName;
      // The matches are copied to a list first because the loop changes the document while it
      // runs.
      foreach (XmlElement element in exportDocument.DocumentElement.SelectNodes(XPathSelectors.AllConverters).OfType<XmlElement>().ToList())
        element.Rename(converterConfigurationName);

      base.RemoveUnnessaryElements(exportDocument);
    }
    
    public static class ElementNames
    {
      public const string Slaves = "slaves";
    }

    protected static class XPathSelectors
    {
      public const string AllConverters = "//*[starts-with(name(), 'converters_')]";
      /// <summary>
      /// Selects dataPoint elements whose type is disabled, and converter elements whose input type
      /// is disabled and whose description is empty.
      /// </summary>
      public const string AllDisabledDataPointsAndConverters = "//dataPoint/datapoint_type[@value='disabled']/parent::*|//converter/datapoint_type_input[@value='disabled' and ./../description[@value='']]/parent::*";
      /// <summary>
      /// Elements with neither child nodes nor attributes.
      /// </summary>
      public const string AllEmptyElements = "//*[not(node()) and not(@*)]";
      /// <summary>
      /// Pages with exactly two children whose page description is empty.
      /// </summary>
      public const string AllEmptyDataPointsPages = "//dataPointsPage[count(./*) = 2 and description_for_this_page/@value = '']";
      public const string ModbusSettingsSlaves = "modbus_settings/*[starts-with(name(), 'slave_')]";
    }
  }
}
