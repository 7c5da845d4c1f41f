/*
 * Runs an online search of eSM activities by keyword and shows the results. It adds the user's
 * picks to the local database as ad hoc eSM activities, then closes the page. The search needs a
 * network connection and a non-blank keyword, and it replaces both the results and the selection
 * each time it runs. Adding skips activities that are already stored, asks the home page to
 * refresh, and pops the page.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Services.Contexts;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    /// <summary>
    /// Searches eSM for activities by study or trial code and adds the chosen ones to the device
    /// as ad hoc eSM activities.
    /// </summary>
    public class SearchEsmActivitiesPageViewModel : BindingModelBase
    {
        private string searchKeyWord;
        private ObservableCollection<ActivityModel> searchResults = new ObservableCollection<ActivityModel>();
        /// <summary>
        /// An object list, because it is bound to the multi-select result list. The add command
        /// casts its items back to ActivityModel.
        /// </summary>
        private IList<object> selectedActivities = new ObservableCollection<object>();

        public SearchEsmActivitiesPageViewModel()
        {
            SearchActivityCommand = new Command(OnSearchExecuted);
            AddActivitiesCommand = new Command(OnAddActivitiesExecuted);
            CancelCommand = new Command(OnCancelExecuted);
        }

        public string Title { get; } = "Add eSM Activities";

        public string SearchKeyWord
        {
            get { return searchKeyWord; }
            set { SetValue(ref searchKeyWord, value); }
        }

        public ObservableCollection<ActivityModel> SearchResults
        {
            get { return searchResults; }
            set { SetValue(ref searchResults, value); }
        }

        public IList<object> SelectedActivities
        {
            get { return selectedActivities; }
            set { SetValue(ref selectedActivities, value); }
        }

        public ICommand SearchActivityCommand { get; }

        public ICommand AddActivitiesCommand { get; }

        public ICommand CancelCommand { get; }

        private async void OnSearchExecuted()
        {
            // Connectivity is checked before the keyword, so an offline user sees only the network
            // alert.
            if (!await new BELRAVELWebClient().CheckIsNetworkConnected())
            {
                await App.ShowAlert("Alert!", "Connect to the internet and try again.");
                return;
            }

            if (string.IsNullOrWhiteSpace(SearchKeyWord))
            {
                await App.ShowAlert("Alert!", "Please provide a valid study/phase code to search.");
                return;
            }

            await App.ShowBusyIndicator();
            var result = await DataProvider.SearchEsmActivities(new EsmActivitySearchContext { SearchActivityKeyWord = SearchKeyWord.Trim() });
            // A null response or null activity list shows an empty result list instead of failing.
            SearchResults = new ObservableCollection<ActivityModel>(result?.Activities ?? Enumerable.Empty<ActivityModel>());
            // A new search clears the selection, so picks from earlier results cannot be added.
            SelectedActivities = new ObservableCollection<object>();
            await App.HideBusyIndicator();
        }

        private async void OnAddActivitiesExecuted()
        {
            if (SelectedActivities == null || !SelectedActivities.Any())
            {
                await App.ShowAlert("Alert", "Please select an activity!");
                return;
            }

            // Activities already on the device are left as they are.
            var activitiesToAdd = SelectedActivities.Cast<ActivityModel>().Where(activity => App.Database.GetDataActivity(activity.PrimaryCode) == null).ToList();
            foreach (var activity in activitiesToAdd)
            {
                // Flagged before the insert so the stored rows carry the ad hoc marker.
                activity.IsAdhocEsmActivity = true;
            }

            await DataProvider.InsertActivityDataOffline(activitiesToAdd, false, false);
            // Sent even when every pick already existed, so the home page reloads either way.
            MessagingCenter.Send(Application.Current, Constants.RefreshHome);
            await Application.Current.MainPage.Navigation.PopAsync();
        }

        private async void OnCancelExecuted()
        {
            await Application.Current.MainPage.Navigation.PopAsync();
        }
    }
}
