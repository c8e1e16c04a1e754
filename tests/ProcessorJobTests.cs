/*
 * Runs each processor end to end on sample devices loaded through Sample. Exporters write to a
 * stream that Sample.Run returns as a string, importers read editor-style text and change the
 * device, and the assertions check parameter values or the parsed output. The round-trip tests
 * export from one device, reset a second copy to its defaults, import into that copy and compare
 * the lists of changed parameters. The last tests cover cancellation and the item path that
 * ExecuteException carries.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.DebugExporters;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Exceptions;
using Xunit;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Tests
{
  /// <summary>One test a job, through the processors as MainViewModel creates them.</summary>
  public class ProcessorJobTests
  {
    [Fact]
    public void Export8861WritesHeaderPagesDataPointsAndConverters()
    {
      JObject json = Sample.Export8861(Sample.Load(Sample.Gateway8861));

      // The device type in the header is the application program's name.
      Assert.Equal("KNX Modbus RTU Gateway 886.1", (string)json["header"]["device_type"]);
      Assert.Equal(30, (int)json["general_settings"]["heartbeat"]);
      // The sample's startup_delay key is left out of the export altogether.
      Assert.Null(json["general_settings"]["startup_delay"]);
      Assert.Equal("even", (string)json["modbus_settings"]["slaves"]["slave_1"]["slave_1_parity"]);
      JArray pages = (JArray)json["dataPointsSection"]["dataPointsPages"];
      // Pages and data points are numbered from 1 in the JSON.
      Assert.Equal(new[] { 1, 2 }, pages.Select(x => (int)x["index"]));
      JArray dataPoints = (JArray)pages[0]["dataPoints"];
      Assert.Equal(new[] { 1, 2 }, dataPoints.Select(x => (int)x["index"]));
      // Enumerated values are written as their mapped texts; the mapping test shows value 1 of
      // PT-TelegramRate becoming 1_s.
      Assert.Equal("1_s", (string)dataPoints[0]["time_telegram_rate"]);
      Assert.Equal(2, (int)dataPoints[0]["minimum_change"]);
      // The second data point has no minimum_change; the mapping test shows that key applies only
      // when time_telegram_rate is 1_s or 10_s.
      Assert.Null(dataPoints[1]["minimum_change"]);
      // A page holding only its description is kept.
      Assert.Equal("Spare", (string)pages[1]["description_for_this_page"]);
      JArray converters = (JArray)json["convertersSection"]["convertersPage"]["converters"];
      Assert.Equal("Scaling", (string)converters.Single()["description"]);
    }

    [Fact]
    public void Import8861SetsTheEditedValues()
    {
      var device = Sample.Load(Sample.Gateway8861);
      JObject json = Sample.Export8861(device);
      json["general_settings"]["heartbeat"] = 45;
      json["dataPointsSection"]["dataPointsPages"][0]["dataPoints"][1]["time_telegram_rate"] = "10_s";
      json.Remove("modbus_settings");
      // An array of plain values is read as array items.
      json["notes"] = new JArray(1, 2);

      Sample.Run(stream => new Processors.ModbusGateway8861.ConfigurationImporter(new DeviceService(device), stream), Sample.EditorText(json.ToString()));

      // Heartbeat is a Number parameter and so holds a long, while the telegram rate is enumerated
      // and holds a uint; the edit of 10_s is stored as 2.
      Assert.Equal(45L, Sample.Value(device, "P-1"));
      Assert.Equal(2u, Sample.Value(device, "P-516"));
      // P-12 keeps its value 5 although modbus_settings was removed; the next test shows that its
      // default is 2.
      Assert.Equal(5L, Sample.Value(device, "P-12"));
    }

    [Fact]
    public void Import8861WithRestoreResetsTheOtherParametersFirst()
    {
      var device = Sample.Load(Sample.Gateway8861);
      JObject json = Sample.Export8861(device);
      json.Remove("modbus_settings");

      Sample.Run(stream => new Processors.ModbusGateway8861.ConfigurationImporter(new DeviceService(device), stream) { RestoreParameterDefaultValues = true },
        Sample.EditorText(json.ToString()));

      // With restore turned on, P-12 falls back to its default of 2, while P-1 takes the exported
      // 30 again.
      Assert.Equal(2L, Sample.Value(device, "P-12"));
      // P-5, which the exports leave out, is reset to its empty text default.
      Assert.Equal("", Sample.Value(device, "P-5"));
      Assert.Equal(30L, Sample.Value(device, "P-1"));
    }

    [Fact]
    public void Import886ConvertsAnOlderFile()
    {
      var device = Sample.Load(Sample.Gateway8861);

      Sample.Run(stream => new Processors.ModbusGateway886.ConfigurationImporter(new DeviceService(device), stream), Sample.EditorText(Sample.ReadData("older-886.json")));

      // The older file's values land on the parameters of the 8861 sample device.
      Assert.Equal("Old gateway", Sample.Value(device, "P-2"));
      Assert.Equal(1u, Sample.Value(device, "P-131"));
      // telegram_rate_limit false becomes a disabled telegram rate.
      Assert.Equal(0u, Sample.Value(device, "P-133"));
      // Enumerated targets such as P-514 and P-516 receive uint values.
      Assert.Equal(3u, Sample.Value(device, "P-514"));
      Assert.Equal(2u, Sample.Value(device, "P-516"));
      // slave address type x_10 belongs to page 1.
      Assert.Equal(1u, Sample.Value(device, "P-126"));
      Assert.Equal(7L, Sample.Value(device, "P-127"));
      Assert.Equal("Old slave", Sample.Value(device, "P-128"));
    }

    [Fact]
    public void Gateway716ExportThenImportRestoresAChangedDevice()
    {
      var original = Sample.Load(Sample.Gateway716);
      string json = Sample.Run(stream => new Processors.ModbusGateway716.ConfigurationExporter(new DeviceService(original), stream));
      var changed = Sample.Load(Sample.Gateway716);
      // The second copy is reset to its defaults, so only the import can bring back the original's
      // changes.
      new DeviceService(changed).RestoreParameterDefaultValues(CancellationToken.None);

      Sample.Run(stream => new Processors.ModbusGateway716.ConfigurationImporter(new DeviceService(changed), stream), Sample.EditorText(json));

      // Equal lists mean the export followed by the import lost no value that differs from a
      // default.
      Assert.Equal(Sample.ChangedParameters(original), Sample.ChangedParameters(changed));
    }

    [Fact]
    public void XmlExportIsReadBackByThePlainImporter()
    {
      var original = Sample.Load(Sample.Gateway8861);
      string xml = Sample.Run(stream => new Processors.ModbusGateway886.ConfigurationExporter(new DeviceService(original), stream));
      var changed = Sample.Load(Sample.Gateway8861);
      new DeviceService(changed).RestoreParameterDefaultValues(CancellationToken.None);

      // The XML is read with the 886 offset settings, the same ones Program uses for import-xml.
      Sample.Run(stream => new ConfigurationImporter(new DeviceService(changed), stream, Processors.ModbusGateway886.Common.OffsetSettings),
        Sample.EditorText(xml));

      // Only the parameter of the excluded device description block stays behind.
      Assert.Equal(Sample.ChangedParameters(original).Where(x => x != "P-5=not exported"), Sample.ChangedParameters(changed));
    }

    [Fact]
    public void ParameterExportListsEveryParameterWithItsOffsets()
    {
      var device = Sample.Load(Sample.Gateway8861);

      string[] lines = Sample.Run(stream => new ParameterExporter(new DeviceService(device), stream, Processors.ModbusGateway8861.Common.OffsetSettings))
        .Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

      // One header line plus one line for each parameter, placeholders included.
      Assert.Equal(device.ParameterInstanceRefs.Count + 1, lines.Length);
      // Parameter 0 lies in neither a block nor an object, shown as ---, and its value 0 is a
      // uint.
      Assert.StartsWith("0;---;P-0;P-0;ReadWrite;Send heartbeat;0;System.UInt32;", lines[1]);
      // Because of the header line, lines[n + 1] holds parameter n.
      Assert.StartsWith("3961;0-Block:0;P-3961;", lines[3962]);
      Assert.StartsWith("96026;1-Object:1;P-96026;", lines[96027]);
    }

    [Fact]
    public void StandardMappingExportWritesEnumerationsAndValues()
    {
      var device = Sample.Load(Sample.Gateway8861);
      var mapping = new XmlDocument();

      mapping.LoadXml(Sample.Run(stream => new StandardMappingExporter(new DeviceService(device), stream, Processors.ModbusGateway8861.Common.OffsetSettings)));

      // Enumeration items map each stored value to the text that the JSON uses.
      Assert.Equal("1_s", mapping.SelectSingleNode("/Mapping/Enumerations/Enumeration[@Id='PT-TelegramRate']/Item[@Value='1']/@MappedValue").Value);
      XmlElement heartbeat = (XmlElement)mapping.SelectSingleNode("/Mapping/Values/AbsoluteValue[@Index='1']");
      Assert.Equal("heartbeat", heartbeat.GetAttribute("MappedElementName"));
      // Context holds the condition under which the parameter is used: heartbeat needs
      // send_heartbeat set to yes.
      Assert.Equal("send_heartbeat=yes", heartbeat.GetAttribute("Context"));
      // A relative value is found by its offset settings index, its base type and its offset, not
      // by an absolute index.
      XmlElement minimumChange = (XmlElement)mapping.SelectSingleNode("/Mapping/Values/RelativeValue[@OffsetSettingsIndex='0' and @BaseIndexType='Object' and @RelativeOffset='4']");
      Assert.Equal("time_telegram_rate=1_s,10_s", minimumChange.GetAttribute("Context"));
      // Read-only parameters get no value mapping.
      Assert.Null(mapping.SelectSingleNode("/Mapping/Values/AbsoluteValue[@Index='4']"));

      // A default branch, which has no test, adds no context entry.
      var withDefaultBranch = Sample.LoadFromText(@"<Device Product='Test' ApplicationProgram='Test'>
  <ParameterTypes><ParameterType Name='PT-YesNo'><Enumeration Text='No' Value='0' /><Enumeration Text='Yes' Value='1' /></ParameterType></ParameterTypes>
  <Parameters><Parameter Index='0' Id='P-0' Text='Mode' Type='PT-YesNo' Default='0' /><Parameter Index='1' Id='P-1' Text='Level' Default='0' /></Parameters>
  <Dynamic><ChannelIndependentBlock><ParameterBlock Name='Block' Text='Block'><ParameterRefRef RefId='P-0' />
    <choose ParamRefId='P-0'><when test='0' /><when default='true'><ParameterRefRef RefId='P-1' /></when></choose></ParameterBlock></ChannelIndependentBlock></Dynamic>
</Device>");
      mapping.LoadXml(Sample.Run(stream => new StandardMappingExporter(new DeviceService(withDefaultBranch), stream, null)));
      // P-1 sits only in the default branch, so its context is empty rather than a list of P-0's
      // other values.
      Assert.Equal("", mapping.SelectSingleNode("/Mapping/Values/AbsoluteValue[@Index='1']/@Context").Value);
    }

    [Fact]
    public void ACancelledTokenStopsTheProcessor()
    {
      var device = Sample.Load(Sample.Gateway8861);
      // A token created in the cancelled state makes both an exporter and an importer throw
      // OperationCanceledException.
      var cancelled = new CancellationToken(true);

      Assert.Throws<OperationCanceledException>(() => Sample.Run(stream => new Processors.ModbusGateway8861.ConfigurationExporter(new DeviceService(device), stream, cancelled)));
      Assert.Throws<OperationCanceledException>(() => Sample.Run(stream => new Processors.ModbusGateway8861.ConfigurationImporter(new DeviceService(device), stream, cancelled),
        Sample.EditorText("{}")));
    }

    [Fact]
    public void BrokenJsonGivesTheReadersPath()
    {
      var device = Sample.Load(Sample.Gateway8861);

      var exception = Assert.Throws<ExecuteException>(() => Sample.Run(stream => new Processors.ModbusGateway8861.ConfigurationImporter(new DeviceService(device), stream),
        Sample.EditorText("{ \"general_settings\": { \"heartbeat\": 4 x } }")));

      // For JSON that cannot be parsed, the path is the reader's position when it failed.
      Assert.Equal("general_settings.heartbeat", exception.ItemPath);
    }

    [Fact]
    public void ABadValueGivesTheItemPath()
    {
      var device = Sample.Load(Sample.Gateway8861);
      JObject json = Sample.Export8861(device);
      json["dataPointsSection"]["dataPointsPages"][0]["dataPoints"][1]["register_address"] = "abc";

      var exception = Assert.Throws<ExecuteException>(() => Sample.Run(stream => new Processors.ModbusGateway8861.ConfigurationImporter(new DeviceService(device), stream),
        Sample.EditorText(json.ToString())));

      // The path counts pages and data points from 0, while their index fields start at 1.
      Assert.Equal("dataPointsSection.dataPointsPages[0].dataPoints[1].register_address", exception.ItemPath);
      // The failed conversion is kept as the inner exception.
      Assert.IsType<FormatException>(exception.InnerException);
    }
  }
}
