/*
 * Focuses the Picker given as the command parameter; any other parameter type makes the cast
 * throw.
 */
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class FilterPickerFocusCommand : CommandBase
    {
        public override void Execute(object parameter)
        {
            var picker = (Picker)parameter;
            picker.Focus();
        }
    }
}
