/*
 * Three access levels a parameter can have: none, read, or read-write.
 */
namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors
{
    public enum AccessType
    {
        None,
        Read,
        ReadWrite,
    }
}
