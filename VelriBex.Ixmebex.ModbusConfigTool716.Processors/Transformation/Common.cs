/*
 * Holds string constants shared by transformation code; ArrayItem is the fixed element name
 * __array_item.
 */
namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation
{
    public static class Common
    {
        public static class ElementNames
        {
            #region # constants...
            public const string ArrayItem = "__array_item";
            #endregion
        }
    }
}
