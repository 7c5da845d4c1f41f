/*
 * Backs a page that finds time-sheet activities and hands the chosen ones back to the page that
 * opened it. IsNonEsmActivities picks one of two modes. ESM searches go to DataProvider with a
 * study/phase code keyword and optional type and category filters. Non-ESM results are built
 * locally from the stored time-tracking categories. Filter choices come from pushed
 * MultiSelectView pages, whose callbacks store the picked LookupItems and a ";"-joined label.
 * Reopening a picker pre-checks the stored codes. Results land in SearchResult, and the add
 * command sends the selected items through MessagingCenter before popping the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Views.TimeTracking;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    public class SearchTimeTrackingActivityViewModel : BindingModelBase
    {
        private string activityName;
        private ObservableCollection<object> selectedActivities;
        private List<TimeSheetActivity> searchResultActivities;
        /// <summary>
        /// Matches "S", two digits, a hyphen and five digits. Regex.IsMatch is not anchored, so the
        /// code may appear anywhere in the keyword, and IgnoreCase also accepts a lower-case "s".
        /// For example, "s12-34567" passes and "S1-234567" fails.
        /// </summary>
        private const string studyCodeRegExp = @"S\d{2}\-\d{5}";
        /// <summary>
        /// These three selections stay null until their picker first reports back. Null means "no
        /// filter" when the search context is built and "nothing pre-checked" when a picker opens.
        /// </summary>
        private LookupItem[] selectedActivityCategories;
        private LookupItem[] selectedActivityTypes;
        private LookupItem[] selectedNonEsmActivities;
        private string selectedActivityCategoriesNames;
        private string selectedActivityTypesNames;
        private string selectedNonEsmActivitiesNames;
        private bool isNonEsmActivities;
        private ITimeTrackingDataService timeTrackingDataService;
        /// <summary>
        /// Starts as empty rather than null because it is passed straight to Regex.IsMatch, which
        /// throws on a null input. An empty keyword simply fails the match.
        /// </summary>
        private string keyword = string.Empty;

        public SearchTimeTrackingActivityViewModel(string title)
        {
            this.Title = title;
            this.SearchCommand = new Command(this.OnSearchExecuted);
            this.AddActivityCommand = new Command(this.OnAddActivityExecuted);
            this.CancelCommand = new Command(this.OnCancelExecuted);
            this.selectedActivities = new ObservableCollection<object>();
            this.OpenCategoriesCommand = new Command(this.OpenCategories);
            this.OpenActivityTypesCommand = new Command(this.OpenActivityTypes);
            this.OpenNonEsmCategoriesCommand = new Command(OpenNonEsmCategories);
            this.timeTrackingDataService = DependencyService.Resolve<ITimeTrackingDataService>();
        }

        /// <summary>
        /// Leaves the page without sending anything to subscribers.
        /// </summary>
        private async void OnCancelExecuted(object obj)
        {
            await Application.Current.MainPage.Navigation.PopAsync();
        }

        /// <summary>
        /// Requires at least one selected item. Each item is cast to TimeSheetActivity, so any
        /// other object in the collection makes the cast throw before the message is sent.
        /// Subscribers to Constants.AddActivityTask receive the list, and then this page is popped.
        /// </summary>
        private async void OnAddActivityExecuted(object obj)
        {
            if (this.SelectedActivities == null || !this.SelectedActivities.Any())
            {
                await Application.Current.MainPage.DisplayAlert("Alert", "Please select an activity!", "OK");
                return;
            }

            MessagingCenter.Send<SearchTimeTrackingActivityViewModel, List<TimeSheetActivity>>(this, Constants.AddActivityTask, this.SelectedActivities.Cast<TimeSheetActivity>().ToList());
            await Application.Current.MainPage.Navigation.PopAsync();
        }

        public ICommand SearchCommand { get; set; }

        public ICommand AddActivityCommand { get; set; }

        public ICommand CancelCommand { get; set; }
        public ICommand OpenCategoriesCommand { get; set; }
        public ICommand OpenActivityTypesCommand { get; set; }
        public ICommand OpenNonEsmCategoriesCommand { get; set; }

        public string Title { get; set; }

        public string SelectedActivityCategoriesNames
        {
            get
            {
                return selectedActivityCategoriesNames;
            }
            set
            {
                SetValue(ref selectedActivityCategoriesNames, value);
            }
        }

        public string SelectedActivityTypesNames
        {
            get
            {
                return selectedActivityTypesNames;
            }
            set
            {
                SetValue(ref selectedActivityTypesNames, value);
            }
        }

        public string SelectedNonEsmActivitiesNames
        {
            get
            {
                return selectedNonEsmActivitiesNames;
            }
            set
            {
                SetValue(ref selectedNonEsmActivitiesNames, value);
            }
        }

        public bool IsNonEsmActivities
        {
            get
            {
                return isNonEsmActivities;
            }
            set
            {
                // Switching modes clears the previous results first, because ESM and non-ESM lists
                // come from different sources and must not be shown together. Setting the same
                // value again leaves the results as they are.
                if (value != isNonEsmActivities)
                {
                    this.SearchResult = new List<TimeSheetActivity>();
                }

                SetValue(ref isNonEsmActivities, value);
            }
        }

        /// <summary>
        /// Categories are narrowed to those whose ParentCode matches the Code of a selected
        /// activity type, and are sorted by name only in that case. With no types chosen, the full
        /// list keeps the database order.
        /// </summary>
        public async void OpenCategories(object obj)
        {
            var items = App.Database.GetActivityCategories().Select(item => new LookupItem(item.Code, item.Name, item.TypeCode)).ToArray();
            if (selectedActivityTypes != null && selectedActivityTypes.Any())
            {
                items = items.Where(c => selectedActivityTypes.Any(t => t.Code == c.ParentCode)).OrderBy(o => o.Name).ToArray();
            }

            PreSelectedLookUpItems(selectedActivityCategories, items);
            await OpenMultiSelectPopup(items, OnCategoriesSelected, "Select Categories");
        }

        /// <summary>
        /// Lists all activity types sorted by name and pre-checks the ones already chosen. The
        /// selection comes back through OnActivityTypesSelected.
        /// </summary>
        public async void OpenActivityTypes(object obj)
        {
            var items = App.Database.GetTypeOfActivities().Select(item => new LookupItem(item.Code, item.Name)).OrderBy(o => o.Name).ToArray();
            PreSelectedLookUpItems(selectedActivityTypes, items);
            await OpenMultiSelectPopup(items, OnActivityTypesSelected, "Select Activity Type");
        }

        /// <summary>
        /// Offers every stored time-tracking category by its TimeSheetCategoryName. These are the
        /// same categories the non-ESM search turns into activities.
        /// </summary>
        public async void OpenNonEsmCategories(object obj)
        {
            var items = App.Database.GetTimeTrackingCategories(null).Select(item => new LookupItem(item.Code, item.TimeSheetCategoryName)).OrderBy(o => o.Name).ToArray();
            PreSelectedLookUpItems(selectedNonEsmActivities, items);
            await OpenMultiSelectPopup(items, OnNonEsmActivitiesSelected, "Select TimeSheet Categories");
        }

        /// <summary>
        /// Only pushes the picker page. The chosen items arrive later, when the page calls
        /// resultAction, so awaiting this method does not wait for the user's choice.
        /// </summary>
        private async Task OpenMultiSelectPopup(LookupItem[] lookupItems, Action<IEnumerable<LookupItem>> resultAction, string title)
        {
            await Application.Current.MainPage.Navigation.PushAsync(new MultiSelectView(lookupItems, resultAction, title));
        }

        /// <summary>
        /// Sets IsChecked on the fullItems entries in place, matching on Code. Entries that do not
        /// match are left as they were, and a null preselection leaves the whole list untouched.
        /// </summary>
        private void PreSelectedLookUpItems(LookupItem[] preSelectedItems, LookupItem[] fullItems)
        {
            if (preSelectedItems == null)
            {
                return;
            }

            foreach (LookupItem item in fullItems)
            {
                if (preSelectedItems.Any(l => item.Code == l.Code))
                {
                    item.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// The stored selection is reset first, so a null result clears the filter. The label is
        /// only refreshed for a non-null result, so after a null result the old text stays on
        /// screen. The kept items are new LookupItems built from Code and Name only.
        /// </summary>
        private async void OnCategoriesSelected(IEnumerable<LookupItem> selectedItems)
        {
            this.selectedActivityCategories = new LookupItem[] { };
            if (selectedItems != null)
            {
                this.selectedActivityCategories = selectedItems.Select(item => new LookupItem(item.Code, item.Name)).ToArray();

                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        this.SelectedActivityCategoriesNames = string.Join(";", this.selectedActivityCategories.Select(item => item.Name));
                    }
                    catch (Exception e)
                    {
                        Logger.AddRecordToLog(e.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Choosing types always resets the category selection. The category array is set to empty
        /// just before the filter, so the filter keeps nothing and the category label is rewritten
        /// as an empty string.
        /// </summary>
        private async void OnActivityTypesSelected(IEnumerable<LookupItem> selectedItems)
        {
            selectedActivityTypes = new LookupItem[] { };
            selectedActivityCategories = new LookupItem[] { };

            if (selectedItems != null)
            {
                this.selectedActivityTypes = selectedItems.Select(item => new LookupItem(item.Code, item.Name)).ToArray();
                selectedActivityCategories = selectedActivityCategories.Where(c => selectedActivityTypes.Any(t => t.Code == c.ParentCode)).ToArray();
                // Both labels are bound to the UI, so they are updated on the main thread. Any
                // exception is logged instead of being thrown.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        this.SelectedActivityTypesNames = string.Join(";", this.selectedActivityTypes.Select(item => item.Name));
                        this.SelectedActivityCategoriesNames = string.Join(";", this.selectedActivityCategories.Select(item => item.Name));
                    }
                    catch (Exception e)
                    {
                        Logger.AddRecordToLog(e.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Follows the same pattern as the category callback: reset, copy Code and Name, then
        /// refresh the label on the main thread.
        /// </summary>
        private async void OnNonEsmActivitiesSelected(IEnumerable<LookupItem> selectedItems)
        {
            this.selectedNonEsmActivities = new LookupItem[] { };
            if (selectedItems != null)
            {
                this.selectedNonEsmActivities = selectedItems.Select(item => new LookupItem(item.Code, item.Name)).ToArray();

                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        this.SelectedNonEsmActivitiesNames = string.Join(";", this.selectedNonEsmActivities.Select(item => item.Name));
                    }
                    catch (Exception e)
                    {
                        Logger.AddRecordToLog(e.ToString());
                    }
                });
            }
        }

        public string ActivityName
        {
            get
            {
                return this.activityName;
            }

            set
            {
                SetValue(ref activityName, value);
            }
        }

        public string Keword
        {
            get
            {
                return this.keyword;
            }

            set
            {
                SetValue(ref keyword, value);
            }
        }

        public ObservableCollection<object> SelectedActivities
        {
            get
            {
                return this.selectedActivities;
            }
            set
            {
                SetValue(ref selectedActivities, value);
            }
        }

        public List<TimeSheetActivity> SearchResult
        {
            get
            {
                return this.searchResultActivities;
            }

            set
            {
                SetValue(ref searchResultActivities, value);
            }
        }

        /// <summary>
        /// The checks run in this order: network (ESM only), keyword format (ESM only), then the
        /// search. Any failed check shows an alert and leaves the current results in place.
        /// </summary>
        private async void OnSearchExecuted(object obj)
        {
            var webClient = new BELRAVELWebClient();
            // Only ESM searches need the network, because non-ESM results come from the local
            // database.
            if (!await webClient.CheckIsNetworkConnected() && !IsNonEsmActivities)
            {
                await Application.Current.MainPage.DisplayAlert("Alert!", "Connect to the internet and try again.", "Ok");
                return;
            }

            if (!IsNonEsmActivities && !Regex.IsMatch(keyword, studyCodeRegExp, RegexOptions.IgnoreCase))
            {
                await Application.Current.MainPage.DisplayAlert("Alert!", "Please provide a valid study/phase code to search.", "Ok");
                return;
            }

            // Clears old results before the busy indicator appears, so a failed or empty search
            // never shows the previous list.
            this.SearchResult = new List<TimeSheetActivity>();

            await App.ShowBusyIndicator();

            try
            {
                var resultTimeSheets = new List<TimeSheetActivity>();

                if (!isNonEsmActivities)
                {
                    // Filters left null are sent as null, while a cleared selection is sent as an
                    // empty sequence of codes.
                    var esmSearchResult = await DataProvider.GetTimeTrackingSearchActivities(
                    new TimesheetActivitySearchContext
                    {
                        Keyword = keyword,
                        ActivityName = ActivityName,
                        ActivityCategories = selectedActivityCategories ==
                                             null
                                                 ? null
                                                 : selectedActivityCategories.Select(
                                                     item => item.Code),
                        ActivityTypes = selectedActivityTypes ==
                                                         null
                                                             ? null
                                                             : selectedActivityTypes.Select(
                                                                 item => item.Code),
                        IsEsmActivity = true
                    });

                    if (esmSearchResult != null && esmSearchResult.TimeSheetActivities != null)
                    {
                        foreach (var result in esmSearchResult.TimeSheetActivities)
                        {
                            // Records the status as received so it can later be compared with
                            // ActivityStatus after edits.
                            result.OriginalActivityStatus = result.ActivityStatus;
                            result.IsEsmActivity = true;
                        }

                        resultTimeSheets = esmSearchResult.TimeSheetActivities;
                    }
                }
                else
                {
                    var categories = App.Database.GetTimeTrackingCategories(null);

                    // With no non-ESM categories chosen, every stored category becomes a result.
                    IEnumerable<TimeTrackingCategory> selectedCategories = categories;
                    if (selectedNonEsmActivities != null && selectedNonEsmActivities.Any())
                    {
                        selectedCategories = categories.Where(item => selectedNonEsmActivities.Any(lookup => item.Code == lookup.Code));
                    }

                    var activities = new List<TimeSheetActivity>();
                    foreach (var category in selectedCategories)
                    {
                        // Each category becomes one synthetic activity whose ActivityCode is the
                        // category code and whose name is the core activity type name. Both
                        // statuses are set to empty strings.
                        var activity = new TimeSheetActivity();
                        activity.OriginalActivityStatus = string.Empty;
                        activity.ActivityStatus = string.Empty;
                        activity.ActivityCode = category.Code;
                        activity.ActivityName = category.TimeSheetCoreActivityTypeName;
                        activity.CoreActivityTypeCode = category.TimeSheetCoreActivityTypeCode;
                        activity.CoreActivityTypeName = category.TimeSheetCoreActivityTypeName;
                        activity.TimeSheetCategoryCode = category.Code;
                        activity.TimeSheetCategoryName = category.TimeSheetCategoryName;
                        activity.IsEsmActivity = false;
                        activities.Add(activity);
                    }

                    resultTimeSheets = activities;
                }

                // When nothing is found, the busy indicator is hidden before the alert, and
                // SearchResult stays as the empty list set above.
                if (resultTimeSheets != null && !resultTimeSheets.Any())
                {
                    await App.HideBusyIndicator();
                    await Application.Current.MainPage.DisplayAlert("Alert!", "No Activities found for the search criteria.", "Ok");
                    return;
                }

                // For example, codes "B2", "A1" and "B1" are shown as A1, B1, B2.
                resultTimeSheets = resultTimeSheets.OrderBy(x => x.ActivityCode).ToList();
                this.SearchResult = resultTimeSheets;
                await App.HideBusyIndicator();
            }
            catch (Exception e)
            {
                // The busy indicator is hidden on this path as well, so a failed search does not
                // leave the UI blocked.
                await App.HideBusyIndicator();
                ErrorMessageDialog.ShowError(e);
            }
        }    
    }
}
