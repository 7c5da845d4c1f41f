/*
 * Page code that adds a toolbar, hides the navigation back button, gives tapped items a brief
 * fade, and blocks hardware back navigation while the bound TimeTrackingViewModel reports unsaved
 * changes.
 */
using System;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views.TimeTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimeTrackingCalenderViewAndroidPage : CommonToolBarPage
    {

        public TimeTrackingCalenderViewAndroidPage()
        {
            InitializeComponent();

            AddToolBar(contentGrid, false, true);

            NavigationPage.SetHasBackButton(this, false);
        }

        private async void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            try
            {
                StackLayout box = (StackLayout)sender;
                // Two 75 ms fades (to half opacity and back) make a 150 ms flash; a cast or
                // animation exception is swallowed.
                await box.FadeTo(0.5, 75);
                await box.FadeTo(1, 75);
            }
            catch (Exception)
            {

            }
        }

        protected override bool OnBackButtonPressed()
        {
            TimeTrackingViewModel viewModel = BindingContext as TimeTrackingViewModel;
            if (viewModel != null && viewModel.HasUnsavedChanges())
            {
                App.ShowAlert(Messages.UnsavedChangesMessage);
                // Returning true consumes the back press, so the page stays open.
                return true;
            }
            else
            {
                // Subscribers to RefreshHome are notified before the base handler navigates back.
                MessagingCenter.Send(Application.Current, Constants.RefreshHome);
                return base.OnBackButtonPressed();
            }
        }
    }
}
