/*
 * Holds shared constants for the tool: display title, file extensions, manufacturer, version,
 * assembly strings and file-format versions.
 */
namespace VelriBex.Ixmebex.ModbusConfigTool716.Core;

public static class Common
{
    public const string Title = "KNX-Modul 2.0 secure ConfigTool";

    /// <summary>
    /// Each extension includes its leading dot.
    /// </summary>
    public const string FileFormatExtension716 = ".wz716";
    public const string FileFormatExtension8861 = ".wz8861";
    public const string FileFormatExtensionVx20MV = ".vx20mv";
    public const string FileFormatExtension886 = ".wz886";

    public const string Manufacturer = "Evsario GmbH";
    public const string Version = "1.0.0";

    public const string AssemblyTitle = "KNX-Modul_2.0_secure_ConfigTool_Ixmebex";
    public const string AssemblyProduct = "KNX-Modul_2.0_secure_ConfigTool_Ixmebex 1.0.0";

    /// <summary>
    /// Built from Title at compile time, so editing Title also changes Description.
    /// </summary>
    public const string Description = "Device Configuration AddIn for the " + Title;

    public static class FileFormatVersions
    {
        /// <summary>
        /// This is separate from Version, so changing one leaves the other unchanged.
        /// </summary>
        public const string Initial = "1.0.0";
    }
}
