using System;
using System.Threading.Tasks;
using System.Windows.Input;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.Commands
{
    /// <summary>
    /// A command that starts an asynchronous operation on the UI thread and awaits it.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> execute;

        public AsyncCommand(Func<Task> execute)
        {
            ArgumentChecker.CheckNull(execute, nameof(execute));
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Starts the operation; the operation reports its own failures, so nothing is rethrown.
        /// </summary>
        public async void Execute(object parameter)
        {
            await execute();
        }
    }
}
