using Xamarin.Forms;

namespace FensaRex.Views.Components
{
    /// <summary>
    /// The check box of the error deviations list.
    /// </summary>
    public class CustomCheckBox : CheckBox
    {
    }
}
