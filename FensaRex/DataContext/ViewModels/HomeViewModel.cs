/*
 * Loads the locally stored activities on a background thread and groups them into studies, each
 * holding trials that own their child activities, for the home screen. It keeps that tree current
 * through MessagingCenter: a refresh message rebuilds the whole tree, and an activity-saved
 * message swaps one child activity for a fresh copy read from the database. It also shows the last
 * synchronization time in the device's 12- or 24-hour format. Every subscription made in the
 * constructor is removed in Dispose.
 */
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Filled by the background load in GetActivitiesFromLocal and then read by its
        /// continuation to build Studies.
        /// </summary>
        List<ActivityModel> activitiesList;
        ObservableCollection<StudyModel> studies = new ObservableCollection<StudyModel>();
        string time24HoursFormat = "dd MMM yyyy HH:mm";
        string time12HoursFormat = "dd MMM yyyy hh:mm tt";
        /// <summary>
        /// Stays null until RefreshLastSynchronizedTime finishes, so earlier reads of
        /// LastSyncronizedTime format with DateTime's default general pattern.
        /// </summary>
        string currentTimeFormat;
        IFileAccessService fileAccessService;

        public HomeViewModel()
        {
            StudyTappedCommand = new StudyTappedCommand();
            TrialTappedCommand = new TrialTappedCommand();
            ActivityTappedCommand = new ActivityTappedCommand();
            ExpandCollapseCommand = new ExpandCollapseCommand();
            SearchEsmActivitiesCommand = new Command(SearchEsmActivities, () => true);
            GetActivitiesFromLocal();
            // Both ActivitySaved subscriptions below use the same handler. They are registered
            // separately because MessagingCenter matches a subscription on the sender type as well
            // as the message name.
            MessagingCenter.Subscribe<Application>(this, Constants.RefreshHome, RefreshHomeData);
            MessagingCenter.Subscribe<SaveActivityDetailCommand, ActivityModel>(this, Constants.ActivitySaved, OnActivitySaved);
            MessagingCenter.Subscribe<SaveTrialCommand, ActivityModel>(this, Constants.ActivitySaved, OnActivitySaved);
            MessagingCenter.Subscribe<Application>(this, Constants.RefreshLastSynchronizedTime, RefreshLastSynchronized);
            // The service has to be assigned before the Task.Run below, because
            // RefreshLastSynchronizedTime calls it.
            fileAccessService = DependencyService.Get<IFileAccessService>();
            Task.Run(async () => { await RefreshLastSynchronizedTime(); });
        }

        /// <summary>
        /// Finds the trial whose own code equals the saved activity's parent code, looking across
        /// all studies, and then the matching child inside that trial. The child is reloaded from
        /// the database and put back at the same position. If more than one trial or child matches,
        /// SingleOrDefault throws.
        /// </summary>
        void OnActivitySaved(object sender, ActivityModel savedActivity)
        {
            var childTrial = Studies.SelectMany(n => n.ChildTrials).SingleOrDefault(t => t.TrialActivity.PrimaryCode == savedActivity.ParentActivityCode);
            if (childTrial != null)
            {
                var childActivity = childTrial.ChildActivities.SingleOrDefault(a => a.PrimaryCode == savedActivity.PrimaryCode);
                if (childActivity != null)
                {
                    var activity = App.Database.GetDataActivity(childActivity.PrimaryCode);
                    if (activity != null)
                    {
                        var newActivityModel = CommonHelper.CreateActivityModel(activity);
                        // The index is taken before the main-thread hop, so the new model goes
                        // into the slot the old one held.
                        var currentIndex = childTrial.ChildActivities.IndexOf(childActivity);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var updatedList = childTrial.ChildActivities.ToList();
                            updatedList.RemoveAt(currentIndex);
                            updatedList.Insert(currentIndex, newActivityModel);
                            // The whole ChildActivities collection is replaced with a new one
                            // instead of being edited in place.
                            childTrial.ChildActivities = new ObservableCollection<ActivityModel>(updatedList);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Counts trials across every study. The Studies setter raises its change notification.
        /// </summary>
        public int TrialCount => Studies.SelectMany(n => n.ChildTrials).Count();

        public ObservableCollection<StudyModel> Studies
        {
            get { return studies; }
            set { studies = value; NotifyPropertyChanged(nameof(Studies)); NotifyPropertyChanged(nameof(TrialCount)); }
        }

        public string LastSyncronizedTime
        {
            get
            {
                // Returns an empty string when no sync time has been stored. Otherwise, for an
                // afternoon sync at 14:30, the 24-hour format shows 14:30 and the 12-hour format
                // shows 02:30 PM.
                var lastSyncronizedTime = CommonHelper.GetDateTimeValueFromAppProperties(Constants.LastSyncronizedTime);
                if (!lastSyncronizedTime.HasValue)
                {
                    return string.Empty;
                }

                return lastSyncronizedTime.Value.ToString(currentTimeFormat);
            }
        }

        public ICommand ExpandCollapseCommand { get; private set; }

        public ICommand StudyTappedCommand { get; private set; }

        public ICommand TrialTappedCommand { get; private set; }

        public ICommand ActivityTappedCommand { get; private set; }

        /// <summary>
        /// Reuses the shared toolbar command instance rather than creating a new one for each view
        /// model.
        /// </summary>
        public ICommand ShowMyActivitiesCommand => CommonToolbarCommands.Instance.MyActivitiesCommand;
        public ICommand SearchEsmActivitiesCommand { get; set; }

        /// <summary>
        /// Runs the offline load on a worker thread. The continuation starts once that task ends
        /// and replaces Studies as a whole, which raises both Studies and TrialCount.
        /// </summary>
        public void GetActivitiesFromLocal()
        {
            Task.Run(() =>
            {
                activitiesList = DataProvider.GetActivitiesDataOffline();
            }).ContinueWith((task) =>
            {
                Studies = CreateGroups(activitiesList);
            });
        }

        /// <summary>
        /// A study code is the PrimaryCode cut at its last '-'. For example, P-1-2 gives P-1.
        /// Trials are the activities with that study code and no '/' in their code, ordered by
        /// DisplayOrder.
        /// </summary>
        private ObservableCollection<StudyModel> CreateGroups(IEnumerable<ActivityModel> activities)
        {
            var studies = new ObservableCollection<StudyModel>();

            //Add studies to collection and initialize trials
            foreach (var studyCode in activities.Select(a => a.PrimaryCode.Substring(0, a.PrimaryCode.LastIndexOf('-'))).Distinct().OrderBy(sc => sc))
            {
                // A trial belongs to the study whose code is exactly its own study code.
                foreach (var trialActivity in activities.Where(a => a.PrimaryCode.Substring(0, a.PrimaryCode.LastIndexOf('-')) == studyCode && !a.PrimaryCode.Contains("/")).OrderBy(t => t.DisplayOrder))
                {
                    // Children point at the trial through ParentActivityCode. The IncId check
                    // keeps the trial itself out of its own child list.
                    var childActivities = activities.Where(a => a.ParentActivityCode == trialActivity.PrimaryCode && trialActivity.Key.IncId != a.Key.IncId);
                    if (childActivities.Any())
                    {
                        // A trial with no children is skipped. A study is created only when its
                        // first trial with children appears, so studies without such trials never
                        // enter the result.
                        var trial = new Trial() { TrialActivity = trialActivity, ChildActivities = new ObservableCollection<ActivityModel>(childActivities.OrderBy(a => a.DisplayOrder)) };
                        var study = studies.Where(n => n.StudyCode == studyCode).FirstOrDefault();
                        if (study == null)
                        {
                            study = new StudyModel();
                            study.StudyCode = studyCode;
                            study.ChildTrials = new ObservableCollection<Trial>();
                            studies.Add(study);
                        }
                        study.ChildTrials.Add(trial);
                    }
                }
            }

            foreach (var study in studies)
            {
                // A study is flagged ad hoc only when every one of its trials is ad hoc. Each
                // study here holds at least one trial, so All never runs over an empty list.
                if (study.ChildTrials.All(x => x.TrialActivity.IsAdhocEsmActivity))
                {
                    study.IsAdhocEsmActivity = true;
                }
            }

            return studies;

        }

        void RefreshHomeData(Application app)
        {
            GetActivitiesFromLocal();
        }

        private void RefreshLastSynchronized(Application app)
        {
            Task.Run(async () =>
            {
                await RefreshLastSynchronizedTime();
            });
        }

        /// <summary>
        /// Asks the platform service on a worker thread whether the device uses a 24-hour clock,
        /// then picks the matching pattern. It raises LastSyncronizedTime so bindings read it
        /// again. If the service call faulted, task.Result rethrows.
        /// </summary>
        private async Task RefreshLastSynchronizedTime()
        {
            await Task.Run(() =>
            {
                return fileAccessService.IsDevice24HourFormat();
            }).ContinueWith((task) =>
            {
                currentTimeFormat = task.Result ? time24HoursFormat : time12HoursFormat;
                NotifyPropertyChanged(nameof(LastSyncronizedTime));
            });
        }

        public override void Dispose()
        {
            base.Dispose();
            MessagingCenter.Unsubscribe<Application>(this, Constants.RefreshHome);
            MessagingCenter.Unsubscribe<SaveActivityDetailCommand, ActivityModel>(this, Constants.ActivitySaved);
            MessagingCenter.Unsubscribe<SaveTrialCommand, ActivityModel>(this, Constants.ActivitySaved);
            MessagingCenter.Unsubscribe<Application>(this, Constants.RefreshLastSynchronizedTime);
        }

        /// <summary>
        /// If there is no network connection, the user sees an alert and navigation stops there.
        /// Otherwise the search page is pushed onto the current main page's navigation stack with a
        /// new view model.
        /// </summary>
        private async void SearchEsmActivities()
        {
            var webClient = new BELRAVELWebClient();
            if (!await webClient.CheckIsNetworkConnected())
            {
                await App.ShowAlert("Alert!", "Connect to the internet and try again.");
                return;
            }
            var esmPage = new SearchEsmActivitiesPage();
            esmPage.BindingContext = new SearchEsmActivitiesPageViewModel();
            await Application.Current.MainPage.Navigation.PushAsync(esmPage);
        }
    }
}
