using System.Threading.Tasks;
using FensaRex.Helpers;

namespace FensaRex.Commands
{
    /// <summary>
    /// Send Error Log command
    /// </summary>
    public class SendErrorLogCommand : CommandBase
    {
        /// <summary>
        /// Execute the base method
        /// </summary>
        /// <param name="parameter"></param>
        public override void Execute(object parameter)
        {
            // The log is sent in the background and the busy indicator is hidden once the send
            // ends, whether it succeeds or fails.
            Task.Run(() => Logger.SendErrorLogs()).ContinueWith((task) => App.HideBusyIndicator());
        }
    }
}
