/*
 * Page that loads its XAML layout, adds the shared toolbar to its grid and hides the back button.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StudyFilesPage : CommonToolBarPage
    {
        public StudyFilesPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which assigns contentGrid from the XAML.
            this.AddToolBar(contentGrid, false, true);
            NavigationPage.SetHasBackButton(this, false);
        }
    }
}
