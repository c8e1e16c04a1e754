using System.ComponentModel;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.ViewModels
{
    /// <summary>
    /// Base of the view models: raises property change notifications for the bindings.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
