using System.Windows;
using Knx.Ets.Sdk.AddIns;
using Knx.Ets.Sdk.Project;
using VelriBex.Ixmebex.ModbusConfigTool716.App.UI.ViewModels;
using VelriBex.Ixmebex.ModbusConfigTool716.App.UI.Views;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App
{
    /// <summary>
    /// The add-in's start class, which the host creates and asks for the configuration UI of one
    /// device.
    /// </summary>
    public class DeviceConfigurationAddIn : IDeviceConfigurationAddIn
    {
        public UIElement GetConfigurationUI(Device device, Window ownerWindow)
        {
            DataStore.Device = device;
            DataStore.EtsOwnerWindow = ownerWindow;
            return new MainView { DataContext = new MainViewModel() };
        }
    }
}
