/*
 * Code-behind for a page that searches time-tracking activities. It adds the shared toolbar, hides
 * the back button, and changes which search fields are visible when either of two toggles changes.
 * Turning the non-ESM toggle on swaps the phase code, activity name, category and advanced
 * controls for a non-ESM category grid. Focusing a picker field runs the matching view model
 * command.
 */
using FensaRex.DataContext.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views.TimeTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchTimeTrackingActivityPage : CommonToolBarPage
    {
        public SearchTimeTrackingActivityPage()
        {
            InitializeComponent();
            // Wraps contentGrid with the shared toolbar.
            AddToolBar(contentGrid, false, false);

            NavigationPage.SetHasBackButton(this, false);
        }

        private void nonEsmActivityToggle_Toggled(object sender, ToggledEventArgs e)
        {
            if (nonEsmActivityToggle.IsToggled)
            {
                txtPhaseCode.IsVisible = false;
                txtActivityName.IsVisible = false;
                stkActivityCategory.IsVisible = false;
                grNonEsmCategories.IsVisible = true;
                advanceToggle.IsVisible = false;

            }
            else
            {

                txtPhaseCode.IsVisible = true;
                txtActivityName.IsVisible = true;
                grNonEsmCategories.IsVisible = false;
                advanceToggle.IsVisible = true;

                // The category stack follows showAdvance's current state, so turning non-ESM off
                // restores the user's earlier advanced choice.
                if (showAdvance.IsToggled)
                    stkActivityCategory.IsVisible = true;
                else
                    stkActivityCategory.IsVisible = false;
            }
        }

        private void showAdvance_Toggled(object sender, ToggledEventArgs e)
        {
            // This toggle changes only the category stack and does not look at the non-ESM toggle.
            if (showAdvance.IsToggled)
                stkActivityCategory.IsVisible = true;
            else
                stkActivityCategory.IsVisible = false;
        }

        /// <summary>
        /// If BindingContext is not a SearchTimeTrackingActivityViewModel, the null-conditional
        /// call makes focusing do nothing.
        /// </summary>
        private void ActivityTypes_OnFocused(object sender, FocusEventArgs e)
        {

            (BindingContext as SearchTimeTrackingActivityViewModel)?.OpenActivityTypesCommand.Execute(null);
        }

        private void ActivityCategories_OnFocused(object sender, FocusEventArgs e)
        {
            (BindingContext as SearchTimeTrackingActivityViewModel)?.OpenCategoriesCommand.Execute(null);
        }

        private void NonEsmActivityCategories_OnFocused(object sender, FocusEventArgs e)
        {
            (BindingContext as SearchTimeTrackingActivityViewModel)?.OpenNonEsmCategoriesCommand.Execute(null);
        }
    }
}
