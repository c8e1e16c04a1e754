using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using Xunit;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Tests
{
  public class CoreTests
  {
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
      Assert.Equal("mode", "1 Mode".ConvertToSnakeCase());
    }
  }
}
