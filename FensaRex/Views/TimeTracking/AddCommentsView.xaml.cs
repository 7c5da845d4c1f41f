/*
 * Edits the comments and travel time of the selected timesheet task, which sits on the time
 * tracking view model set as the page's binding context. OK turns blank comments into null, Clear
 * nulls both fields, and OK and back both detach the binding context before leaving the page.
 */
using System;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.DataContext.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views.TimeTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddCommentsView : CommonToolBarPage
    {
        public AddCommentsView(TimesheetTaskModel_Droid taskModelDroid, TimeTrackingViewModel timeTrackingViewModel)
        {
            // Set before InitializeComponent so the bindings made while the XAML loads already
            // resolve against the view model.
            BindingContext = timeTrackingViewModel;
            InitializeComponent();
            AddToolBar(contentGrid, false, false);
            NavigationPage.SetHasBackButton(this, false);
        }


        private async void btnOk_Clicked(object sender, EventArgs e)
        {
            if (BindingContext is TimeTrackingViewModel vm)
            {
                // For example, "   " is stored as null, while " ok " keeps its spaces.
                if (string.IsNullOrWhiteSpace(vm.SelectedTimesheetTaskModelDroidForComments.Comments))
                {
                    vm.SelectedTimesheetTaskModelDroidForComments.Comments = null;
                }
                //If user enter any whitespace text then save it as NULL because later we are checking for Comment input is null
            }

            BindingContext = null;
            //Makes edit view controls reset

            await Application.Current.MainPage.Navigation.PopAsync();
        }

        private void btnClear_OnClicked(object sender, EventArgs e)
        {
            if (BindingContext is TimeTrackingViewModel vm)
            {
                // These writes go straight to the shared selected task, so the cleared values stay
                // even if the user then leaves with back.
                vm.SelectedTimesheetTaskModelDroidForComments.TravelTime = null;
                vm.SelectedTimesheetTaskModelDroidForComments.Comments = null;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            BindingContext = null;
            //Makes edit view controls reset
            return base.OnBackButtonPressed();
        }
    }
}
