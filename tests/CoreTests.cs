/*
 * Fixes the behaviour of the Core string, XML and dictionary extensions and of ArgumentChecker,
 * using small literal inputs.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;
using Xunit;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Tests
{
  public class CoreTests
  {
    /// <summary>
    /// The expected values show that surrounding spaces and punctuation disappear and that runs of
    /// separators become one underscore. Without allowLeadingDigit the leading 2 is dropped, and an
    /// input made only of digits becomes empty.
    /// </summary>
    [Theory]
    [InlineData(" 2nd Fan-Speed (%) ", false, "nd_fan_speed")]
    [InlineData(" 2nd Fan-Speed (%) ", true, "2nd_fan_speed")]
    [InlineData("123", false, "")]
    public void ConvertToSnakeCaseHandlesLeadingDigits(string value, bool allowLeadingDigit, string expected)
    {
      Assert.Equal(expected, value.ConvertToSnakeCase(allowLeadingDigit));
    }

    [Fact]
    public void ConvertToSnakeCaseDropsLeadingDigitsByDefault()
    {
      // The space that follows the dropped digit is dropped too, so the result has no leading
      // underscore.
      Assert.Equal("mode", "1 Mode".ConvertToSnakeCase());
    }

    [Fact]
    public void AttributeValuesConvertToTheRequestedType()
    {
      var document = new XmlDocument();
      document.LoadXml("<a type='friday' flag='True' number='1.5' />");

      // Enum parsing ignores case, so 'friday' gives Friday; 'True' converts to 1 as an int.
      Assert.Equal(DayOfWeek.Friday, document.DocumentElement.GetAttributeValue<DayOfWeek>("type"));
      Assert.Equal(1, document.DocumentElement.GetAttributeValue<int>("flag"));
      Assert.Equal(1.5, document.DocumentElement.GetAttributeValue<double>("number"));
      // The non-generic overload throws ArgumentException for an absent attribute rather than
      // returning null.
      Assert.Throws<ArgumentException>(() => document.DocumentElement.GetAttributeValue("missing"));
    }

    [Fact]
    public void RenameKeepsThePositionAttributesAndChildren()
    {
      var document = new XmlDocument();
      document.LoadXml("<root><first /><old value='1'><child /></old><last /></root>");

      // Rename returns a replacement element that takes the old one's place among its siblings and
      // keeps its attribute and its child.
      XmlElement renamed = ((XmlElement)document.DocumentElement.ChildNodes[1]).Rename("new");

      Assert.Equal("<root><first /><new value=\"1\"><child /></new><last /></root>", document.OuterXml);
      Assert.Same(renamed, document.DocumentElement.ChildNodes[1]);
      // Renaming the document element returns the new element, which becomes the document element.
      Assert.Same(document.DocumentElement.Rename("top"), document.DocumentElement);
      Assert.Equal("<top><first /><new value=\"1\"><child /></new><last /></top>", document.OuterXml);
    }

    [Fact]
    public void IndexOfByNameCountsOnlySiblingsWithTheSameName()
    {
      var document = new XmlDocument();
      document.LoadXml("<root><a /><b /><a /></root>");
      XmlElement root = document.DocumentElement;

      // The second a counts as index 1, because only the a siblings are counted.
      Assert.Equal(1, root.IndexOfByName((XmlElement)root.ChildNodes[2], false));
      // The same lone b gives -1 when the flag is false and 0 when it is true.
      Assert.Equal(-1, root.IndexOfByName((XmlElement)root.ChildNodes[1], false));
      Assert.Equal(0, root.IndexOfByName((XmlElement)root.ChildNodes[1], true));
    }

    [Fact]
    public void DictionaryGetValueFallsBackToTheDefault()
    {
      var dictionary = new Dictionary<string, int> { ["a"] = 1 };

      Assert.Equal(1, dictionary.GetValue("a"));
      Assert.Equal(7, dictionary.GetValue("b", 7));
      // A null key gives the fallback value instead of throwing.
      Assert.Equal(7, dictionary.GetValue(null, 7));
    }

    [Fact]
    public void ArgumentCheckerRejectsNullAndEmptyStrings()
    {
      Assert.Throws<ArgumentNullException>(() => ArgumentChecker.CheckStringNullOrEmpty(null, "name"));
      Assert.Throws<ArgumentException>(() => ArgumentChecker.CheckStringNullOrEmpty("", "name"));
      // A string holding one space passes, so whitespace is not treated as empty.
      ArgumentChecker.CheckStringNullOrEmpty(" ", "name");
    }
  }
}
