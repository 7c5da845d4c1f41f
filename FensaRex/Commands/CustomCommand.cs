using System;

namespace FensaRex.Commands
{
    /// <summary>
    /// Runs the given action with the command parameter.
    /// </summary>
    public class CustomCommand : CommandBase
    {
        private readonly Action<object> action;

        public CustomCommand(Action<object> action)
        {
            this.action = action;
        }

        public override void Execute(object parameter)
        {
            action(parameter);
        }
    }
}
