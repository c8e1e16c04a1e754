/*
 * Wraps an action as a WPF ICommand that can always execute. CanExecuteChanged subscriptions are
 * forwarded to CommandManager.RequerySuggested, so bound controls are requeried whenever WPF
 * suggests it; this class raises nothing itself.
 */
using System;
using System.Windows.Input;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.Commands
{
    /// <summary>
    /// A command that runs an action and can always execute.
    /// </summary>
    public class BasicCommand : ICommand
    {
        private readonly Action execute;

        public BasicCommand(Action execute)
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
        /// The command parameter is ignored, because the action takes none.
        /// </summary>
        public void Execute(object parameter)
        {
            execute();
        }
    }
}
