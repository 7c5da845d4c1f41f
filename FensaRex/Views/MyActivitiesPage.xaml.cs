/*
 * Loads the activities page's compiled XAML, then adds the shared toolbar to contentGrid.
 */
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyActivitiesPage : CommonToolBarPage
    {
        public MyActivitiesPage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, true);
        }
    }
}
