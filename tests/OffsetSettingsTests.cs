/*
 * Checks, with the first 8861 offset settings, that parameter indexes map to block or object
 * indexes with relative offsets and that the reverse calls rebuild each index.
 */
using VelriBex.Ixmebex.ModbusConfigTool716.Processors;
using Xunit;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Tests
{
  public class OffsetSettingsTests
  {
    private readonly OffsetSettings settings = Processors.ModbusGateway8861.Common.OffsetSettings[0];

    [Fact]
    public void BlockParameterRoundTrips()
    {
      // 3964 is block 1 at offset 3, so block 1 starts at 3961.
      Assert.True(settings.CheckIsBlockRelative(3964));
      Assert.Equal(1, settings.GetBlockIndex(3964));
      Assert.Equal(3, settings.GetBlockRelativeOffset(3964));
      Assert.Equal(3964, settings.GetParameterIndexForBlock(1, 3));
    }

    [Fact]
    public void ObjectParameterRoundTrips()
    {
      // 902 lies outside the blocks and is object 2 at offset 5.
      Assert.False(settings.CheckIsBlockRelative(902));
      Assert.Equal(2, settings.GetObjectIndex(902));
      Assert.Equal(5, settings.GetObjectRelativeOffset(902));
      Assert.Equal(902, settings.GetParameterIndexForObject(2, 5));
    }

    [Fact]
    public void ObjectIndexesRunOnAcrossBlocks()
    {
      // The first object of block 1 follows the block's own six parameters.
      Assert.Equal(10, settings.GetObjectIndex(3967));
      // Block 1 starts at 3961, so its six parameters end at 3966 and object 10 starts at 3967.
      Assert.Equal(3967, settings.GetParameterIndexForObject(10, 0));
    }
  }
}
