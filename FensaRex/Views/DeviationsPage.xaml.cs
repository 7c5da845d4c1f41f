/*
 * Loads the deviations page's compiled XAML, then adds the shared toolbar to contentGrid.
 */
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviationsPage : CommonToolBarPage
    {
        public DeviationsPage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, true);
        }
    }
}
