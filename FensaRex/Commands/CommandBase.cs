using System;
using System.Windows.Input;

namespace FensaRex.Commands
{
    /// <summary>
    /// Base of the app's commands. A command sets isExecuting while it runs, and CanExecute is
    /// false until it clears it, so a second tap meanwhile is ignored.
    /// </summary>
    public abstract class CommandBase : ICommand
    {
        protected bool isExecuting;

        public event EventHandler CanExecuteChanged;

        public virtual bool CanExecute(object parameter)
        {
            return !isExecuting;
        }

        public virtual void Execute(object parameter)
        {
        }
    }
}
