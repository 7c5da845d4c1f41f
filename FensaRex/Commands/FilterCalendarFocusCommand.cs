/*
 * Focuses the DatePicker given as the command parameter; any other parameter type makes the cast
 * throw.
 */
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class FilterCalendarFocusCommand : CommandBase
    {
        public override void Execute(object parameter)
        {
            var datePicker = (DatePicker)parameter;
            datePicker.Focus();
        }
    }
}
