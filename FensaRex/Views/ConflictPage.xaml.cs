/*
 * Loads the conflict page's compiled XAML, then adds the shared toolbar to contentGrid.
 */
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConflictPage : CommonToolBarPage
    {
        public ConflictPage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, true);
        }
    }
}
