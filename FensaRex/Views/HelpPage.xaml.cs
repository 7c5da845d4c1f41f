/*
 * A plain ContentPage that only loads its compiled XAML and adds no shared toolbar.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpPage : ContentPage
    {
        public HelpPage()
        {
            InitializeComponent();
        }
    }
}
