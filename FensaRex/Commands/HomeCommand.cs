/*
 * Navigates to the user's start page after checking that the session is still valid, that no stop
 * clock is running and that unsaved changes on the calling view model are saved. Temporary users
 * get the time tracking calendar page and all others the home page, and either one becomes the
 * only page on the stack. If the user is already on the home page, that page is refreshed and its
 * list scrolled instead.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

using System.Linq;
using FensaRex.DataContext.ViewModels;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;

namespace FensaRex.Commands
{
    public class HomeCommand : CommandBase
    {        

        public override async void Execute(object parameter)
        {
            // When the awaited renewal check returns true, the command stops without navigating.
            if (await App.RenewSessionOnExpired())
            {
                return;
            }

            if (App.IsActivityTimeStopClockRunning)
            {
                await App.ShowAlert(Constants.ErrorMessages.StopWatchRunning);
                return;
            }

            // A return inside this lambda only ends the lambda, but that also ends the command,
            // since nothing follows the awaited Task.Run.
            await Task.Run(async () =>
            {
                if (parameter is ViewModelBase viewModelBase && viewModelBase.HasUnsavedChanges())
                {
                    // Declining the prompt skips the save through short-circuiting, and a save
                    // that returns false also cancels navigation, so the user stays on the page
                    // with the changes.
                    if(!await App.GetConfirmation(Messages.UnsavedChangesMessage) || !viewModelBase.ExecuteSave())
                    {
                        return;
                    }
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    var navigation = Application.Current.MainPage.Navigation;
                    var currentPage = navigation.NavigationStack[navigation.NavigationStack.Count - 1];
                    if (CommonHelper.UserDetails.IsTempUser)
                    {
                        if (currentPage.GetType() != typeof(Views.TimeTracking.TimeTrackingCalenderViewAndroidPage))
                        {
                            var viewModel = new TimeTrackingViewModel();
                            var timeTrackingPage = new Views.TimeTracking.TimeTrackingCalenderViewAndroidPage();
                            timeTrackingPage.BindingContext = viewModel;

                            // Putting the new page below the current root and then popping to root
                            // leaves it as the single page on the stack.
                            navigation.InsertPageBefore(timeTrackingPage, navigation.NavigationStack[0]);
                            navigation.PopToRootAsync();
                        }
                    }
                    else
                    {
                        if (currentPage.GetType() != typeof(Views.HomePage))
                        {
                            navigation.InsertPageBefore(new Views.HomePage(), navigation.NavigationStack[0]);
                            navigation.PopToRootAsync();
                        }
                        else
                        {
                            // The RefreshHome message is sent for any subscriber to reload, and
                            // then the list is scrolled to its first item.
                            MessagingCenter.Send(Application.Current, Constants.RefreshHome);

                            var listView = currentPage.FindByName<ListView>("listView");
                            if (listView != null)
                            {
                                // This expects the list's ItemsSource to be an
                                // ObservableCollection<StudyModel>. The item scrolled to is simply
                                // the first one, and an empty list skips the scroll.
                                var firstInProgressStudy = (listView.ItemsSource as System.Collections.ObjectModel.ObservableCollection<StudyModel>).ToList().FirstOrDefault();
                                if (firstInProgressStudy != null)
                                {
                                    listView.ScrollTo(firstInProgressStudy, ScrollToPosition.MakeVisible, true);
                                }
                            }
                        }
                    }
                });
            });
        }

        internal static class Messages
        {
            public const string UnsavedChangesMessage = "You have unsaved changes, do you want to save and continue?";
        }
    }
}
