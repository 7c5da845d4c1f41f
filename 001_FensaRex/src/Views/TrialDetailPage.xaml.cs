using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrialDetailPage : CommonToolBarPage
    {
        public TrialDetailPage()
        {
            InitializeComponent();

            AddToolBar(contentGrid, false, true);
            // With no back button in the bar, the hardware back press is the exit path guarded
            // below.
            NavigationPage.SetHasBackButton(this, false);
        }

        protected override bool OnBackButtonPressed()
        {
            if (App.IsActiviyTimeStopClockRunning)
            {
                App.ShowAlert("Kindly stop the stop watch to proceed further.");
                // Returning true swallows the hardware back press, so the page stays open while
                // the stopwatch runs.
                return true;
            }
            return base.OnBackButtonPressed();
        }

        private async void ImageButton_OnClicked(object sender, EventArgs e)
        {
            // Yields 100 ms first, so the expander can finish its toggle and report the new
            // IsExpanded state before it is read.
            await Task.Delay(100);

            if (DatesExpander.IsExpanded)
            {
                await TrailDetailsScrollView.ScrollToAsync(DatesExpander, ScrollToPosition.Center, true);
            }
        }
    }
}
