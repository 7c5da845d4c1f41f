using Xamarin.Forms;

namespace FensaRex.Views
{
    /// <summary>
    /// A row of the day's task list; IsSelected follows the row's selection state.
    /// </summary>
    public class CutomStackPanel : StackLayout
    {
        public static readonly BindableProperty IsSelectedProperty =
            BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(CutomStackPanel), false);

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
    }
}
