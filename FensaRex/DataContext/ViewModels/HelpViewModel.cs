/*
 * Exposes a single command for the help page, SendErrorLogCommand, which is created in the
 * constructor; the view model holds no other state.
 */
using FensaRex.Commands;

using System.Windows.Input;


namespace FensaRex.DataContext.ViewModels
{
    public class HelpViewModel : ViewModelBase
    {
        public HelpViewModel()
        {
            SendErrorLogCommand = new SendErrorLogCommand();
        }

        #region ICommand Properties

        public ICommand SendErrorLogCommand { get; private set; } 
        #endregion ICommand Properties
    }
}
