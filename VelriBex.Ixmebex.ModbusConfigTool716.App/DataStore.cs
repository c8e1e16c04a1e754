using System.Windows;
using Knx.Ets.Sdk.Project;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App
{
    /// <summary>
    /// Holds what the host hands the add-in when it opens: the device and the window that hosts
    /// the add-in's view.
    /// </summary>
    public static class DataStore
    {
        public static Device Device { get; set; }

        public static Window EtsOwnerWindow { get; set; }
    }
}
