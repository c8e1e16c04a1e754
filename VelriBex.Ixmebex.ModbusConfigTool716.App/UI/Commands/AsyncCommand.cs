using System;
using System.Threading.Tasks;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.Commands
{
    /// <summary>
    /// A command that starts an asynchronous operation on the UI thread and awaits it; the
    /// operation reports its own failures.
    /// </summary>
    public class AsyncCommand : BasicCommand
    {
        public AsyncCommand(Func<Task> execute)
            : base(async () => await execute())
        {
            ArgumentChecker.CheckNull(execute, nameof(execute));
        }
    }
}
