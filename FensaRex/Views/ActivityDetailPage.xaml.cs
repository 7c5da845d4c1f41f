/*
 * Loads the page's compiled XAML, then calls AddToolBar on contentGrid, which exists only after
 * InitializeComponent has run.
 */
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActivityDetailPage : CommonToolBarPage
    {
        public ActivityDetailPage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, true);
        }
    }
}
