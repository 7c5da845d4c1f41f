/*
 * Loads the files page's compiled XAML, then adds the shared toolbar to contentGrid.
 */
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilesPage : CommonToolBarPage
    {
        public FilesPage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, true);
        }
    }
}
