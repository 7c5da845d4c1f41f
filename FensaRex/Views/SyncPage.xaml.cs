/*
 * Sets up the sync page with the shared toolbar and no back button, and for temporary users
 * collapses grid rows 2 to 4 and hides the three log views.
 */
using FensaRex.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SyncPage : CommonToolBarPage
    {
        public SyncPage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, true);
            NavigationPage.SetHasBackButton(this, false);
            // The check runs once, in the constructor, so the layout follows the user's status at
            // the moment the page is created.
            if(CommonHelper.UserDetails.IsTempUser)
            {
                this.contentGrid.RowDefinitions[2].Height = 0;
                this.contentGrid.RowDefinitions[3].Height = 0;
                this.contentGrid.RowDefinitions[4].Height = 0;

                ActivitiesLogs.IsVisible = false;
                FilesLogs.IsVisible = false;
                DeviationsLogs.IsVisible = false;
            }
        }
    }
}
