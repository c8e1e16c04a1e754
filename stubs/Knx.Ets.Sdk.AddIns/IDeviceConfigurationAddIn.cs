// Stand-in for the ETS host's add-in interface: the host creates the add-in's class and asks it
// for the configuration UI of one device.
using System.Windows;
using Knx.Ets.Sdk.Project;

namespace Knx.Ets.Sdk.AddIns
{
  public interface IDeviceConfigurationAddIn
  {
    /// <summary>Returns the configuration UI for the device, shown inside the host's window.</summary>
    UIElement GetConfigurationUI(Device device, Window ownerWindow);
  }
}
