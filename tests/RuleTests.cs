/*
 * Builds a small mapping from inline XML and checks how values, enumerations and setters are
 * looked up in it. It then runs two exporters, through Sample, to check how conditions are
 * evaluated and how progress is reported. The mapping tests share CreateMapping, whose entries are
 * chosen so that each look-up has exactly one right answer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;
using Xunit;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Tests
{
  /// <summary>The rules the jobs rest on: mapping look-ups, condition tests and progress scaling.</summary>
  public class RuleTests
  {
    /// <summary>
    /// Two values are named level: index 2 applies only in the context mode=on and clears mode,
    /// while index 3 has an empty context and is the fallback. The only relative value is speed,
    /// under offset settings index 0.
    /// </summary>
    private static Mapping CreateMapping()
    {
      var document = new XmlDocument();
      document.LoadXml(@"<Mapping>
  <Enumerations>
    <Enumeration Id='PT-Mode'><Item Value='0' MappedValue='off' /><Item Value='1' MappedValue='on' /></Enumeration>
  </Enumerations>
  <Setters>
    <Setter OffsetSettingsIndex='0' MappedElementName='section' MoveUpwardCount='1' />
    <Setter OffsetSettingsIndex='0' BaseIndexType='Object' MappedElementName='item' ArrayName='items' />
  </Setters>
  <Values>
    <AbsoluteValue Index='1' Context='' MappedElementName='mode' EnumerationReference='PT-Mode' />
    <AbsoluteValue Index='2' Context='mode=on' ContextToClear='mode' MappedElementName='level' />
    <AbsoluteValue Index='3' Context='' MappedElementName='level' />
    <RelativeValue OffsetSettingsIndex='0' BaseIndexType='Object' RelativeOffset='4' Context='' MappedElementName='speed' />
  </Values>
</Mapping>");
      return new Mapping(document);
    }

    [Fact]
    public void MappingChoosesValuesByContext()
    {
      Mapping mapping = CreateMapping();
      var context = new Dictionary<string, string> { ["mode"] = "on" };

      // Only the mode=on context names an element, so mode is the single context element name.
      Assert.Equal(new[] { "mode" }, mapping.ContextElementNames);
      Assert.Equal(2, mapping.GetValue("level", context).Index);
      // With mode=off the index 2 value no longer matches, so the empty-context value at index 3
      // is chosen.
      Assert.Equal(3, mapping.GetValue("level", new Dictionary<string, string> { ["mode"] = "off" }).Index);
      // A null context matches only values without a context.
      Assert.Equal(3, mapping.GetValue("level").Index);
      // Relative values are found by name only within their offset settings index.
      Assert.Null(mapping.GetValue("speed"));
      // Passing offset settings index 0 makes the relative value reachable. The same value is also
      // found by offset index, base index type Object and relative offset 4.
      Assert.Equal(4, mapping.GetValue("speed", null, 0).RelativeOffset);
      Assert.Equal("speed", mapping.GetValue(0, BaseIndexType.Object, 4).MappedElementName);
      // Index 2 carries ContextToClear='mode', so clearing with it removes the dictionary's only
      // entry.
      mapping.ClearContext(context, mapping.GetValue(2));
      Assert.Empty(context);
    }

    [Fact]
    public void MappingTranslatesEnumerationsBothWays()
    {
      // Index 1 references PT-Mode, whose items map 0 to off and 1 to on.
      Mapping.Enumeration enumeration = CreateMapping().GetValue(1).ReferencedEnumeration;

      // Items are looked up by raw unsigned value or by mapped text. A value with no item gives
      // null.
      Assert.Equal("on", enumeration.GetItem(1u).MappedValue);
      Assert.Equal(0u, enumeration.GetItem("off").Value);
      Assert.Null(enumeration.GetItem(7u));
    }

    [Fact]
    public void MappingFindsSettersByIndexNameAndArrayName()
    {
      Mapping mapping = CreateMapping();

      // Without a base index type only the section setter matches index 0. Asking for Block finds
      // nothing, because only Object is declared.
      Assert.Equal("section", mapping.GetSetter(0).MappedElementName);
      Assert.Equal("item", mapping.GetSetter(0, BaseIndexType.Object).MappedElementName);
      Assert.Null(mapping.GetSetter(0, BaseIndexType.Block));
      // With true the name is matched against mapped element names, and with false against array
      // names, as the two results show. Only the item setter has an array name.
      Assert.Equal(1, mapping.GetSetter("section", true).MoveUpwardCount);
      Assert.Equal("item", mapping.GetSetter("items", false).MappedElementName);
      Assert.Equal("item", mapping.GetSettersWithArrayNames().Single().MappedElementName);
    }

    [Fact]
    public void ExportEvaluatesEveryConditionTest()
    {
      // Each test is compared with the default of P-0, which is 5. So >=5, <=5, !=4 and the list 1
      // 5 7 hold, and the others fail. The comparison signs are written as entities because they
      // go into XML attribute text.
      string[] tests = { "&gt;=5", "&gt;5", "&lt;=5", "&lt;5", "!=5", "!=4", "1 5 7", "=4 6" };
      string parameters = string.Concat(tests.Select((test, i) => $"<Parameter Index='{i + 1}' Id='P-{i + 1}' Text='Case {i + 1}' Default='0' />"));
      string chooses = string.Concat(tests.Select((test, i) => $"<choose ParamRefId='P-0'><when test='{test}'><ParameterRefRef RefId='P-{i + 1}' /></when></choose>"));
      var device = Sample.LoadFromText($@"<Device Product='Test' ApplicationProgram='Test'>
  <Parameters><Parameter Index='0' Id='P-0' Text='Mode' Default='5' />{parameters}</Parameters>
  <Dynamic><ChannelIndependentBlock><ParameterBlock Name='Block' Text='Block'>{chooses}</ParameterBlock></ChannelIndependentBlock></Dynamic>
</Device>");
      var export = new XmlDocument();

      export.LoadXml(Sample.Run(stream => new Processors.ConfigurationExporter(new DeviceService(device), stream, null)));

      // Only parameters behind a test that holds are exported, and their Text 'Case n' appears as
      // the element case_n.
      Assert.Equal(new[] { "case_1", "case_3", "case_6", "case_7" }, export.SelectNodes("/parameters/block/*").Cast<XmlNode>().Select(x => x.Name));
    }

    [Fact]
    public void ProgressIsScaledIntoTheRangeOfEachStep()
    {
      var device = Sample.Load(Sample.Gateway8861);
      var reports = new List<(string Message, int Percentage)>();

      Sample.Run(stream =>
      {
        var exporter = new Processors.ModbusGateway8861.ConfigurationExporter(new DeviceService(device), stream);
        // Every report is kept with its message, so a step can be picked out by its text.
        exporter.ProgressChanged += (sender, e) => reports.Add((e.Message, e.ProgressPercentage));
        return exporter;
      });

      // Seven blocks: the last one starts at 6 * 100 / 7 = 85 percent of the export's 0..95.
      Assert.Equal(81, reports.Single(x => x.Message == "Exporting parameter block \"converters1\"...").Percentage);
      // Transformation is reported at the top of the export's range, and the last report is 100.
      Assert.Equal(95, reports.Single(x => x.Message == "Transforming export...").Percentage);
      Assert.Equal(100, reports.Last().Percentage);
      // Parameter messages are indented by four spaces under the message of their block.
      Assert.Contains(reports, x => x.Message == "    Exporting parameter \"P-131\"...");
    }
  }
}
