/*
 * Says whether a relative offset counts from a block or an object; exporters choose Block when the
 * offset settings report an index as block-relative.
 */
namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors
{
    #region # using...
    using VelriBex.Ixmebex.ModbusConfigTool716.Core.Attributes;
    #endregion
    
    #region # enum BaseIndexType...
    public enum BaseIndexType
    {
        [XmlEnumName("block")]
        Block,

        [XmlEnumName("object")]
        Object,
    }
    #endregion
}
