/*
 * Severity attached to progress reports; both exporters here pass Default explicitly.
 */
namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors
{
    public enum InformationLevel
    {
        Default,
        Verbose,
        Warning,
    }
}
