/*
 * Loads the faulty files page's compiled XAML, then adds the shared toolbar to contentGrid.
 */
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FaultyFilesPage : CommonToolBarPage
    {
        public FaultyFilesPage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, true);
        }
    }
}
