using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using FensaRex.Handlers.AlertHandler;
using FensaRex.Handlers.NetworkConnectionCall;
using FensaRex.Handlers.SessionManager;
using FensaRex.Models;
using FensaRex.Resources;
using FensaRex.Views.Components;
using FensaRex.Views.Components.TextBox;
using FensaRex.Views.WebViews;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static FensaRex.Handlers.AlertHandler.AlertDialougeHandler;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrialDetailPage : CommonToolBarPage
    {
        /// <summary>
        /// Question set field for this page; the ordered question list that is actually rendered is
        /// rebuilt from the session on each appearance.
        /// </summary>
        QuestionSetModel questionSet;
        /// <summary>
        /// Sets up the activity-clock popup for today and picks its default date from the trial's
        /// start and end dates stored in the session. Any failure is only logged, so a missing
        /// trial in the session leaves the page partly initialised rather than crashing it.
        /// </summary>
        public TrialDetailPage()
        {
            InitializeComponent();
            try
            {
                lastPostedColor = Color.Red;
                var todayDate = DateTime.Now;
                // Appends today's day-of-year to the label's existing XAML text, so the label
                // keeps its caption and gains the number.
                doyLabel.Text = doyLabel.Text + " " + CommonMethods.GetDoy(todayDate);
                BusyIndicatorForWhiteTheme();
                todayTaskDate = todayDate;
                ActClockPopUpTitle.Text = string.Format("Add Task on {0:d}", todayTaskDate);
                BindClockActivationPopupData();

                trialDetails = (TrialDetailsModel)SessionManager.GetObjectFromSession(Keys.TrialDatails);
                Dictionary<string, DateTime?> dateParam = new Dictionary<string, DateTime?>(){
            {"StartDate",trialDetails.StartDate},{ "EndDate",trialDetails.EndDate}};
                // When the helper reports that a date falls within the trial range, only an
                // in-range today moves the picker. Otherwise the fallback method may move it to
                // the trial end date.
                if (COMMON_SERVICE.HasDateFallsInthisRange(dateParam))
                {
                    SetPopUpDateFromTrialDateRange();
                }
                else
                {
                    SetPopUpDateFromTrialDate();
                }

                // Shown last, so the expander only appears once the popup date and title have been
                // set.
                expanderGrid.IsVisible = true;
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }
        }

        /// <summary>
        /// On tablet and desktop the page takes two thirds of the width, for example 1200 becomes
        /// 800, and the post button is the width less 400.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop)
            {
                TrialDetailpage.currentPage.WidthRequest = width / 1.5;
                postObservationBtn.WidthRequest = width - 400;
            }
        }

        /// <summary>
        /// Runs on every appearance, so questions are rebuilt each time the page comes back into
        /// view.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The busy indicator is cleared at the end of InitializeTrialViewNonWeatherQuestion.
            BusyIndicator.IsRunning = true;
            InitializeTrialViewNonWeatherQuestion();
            CommonMethods.SaveLastVisistedLink("TrialDetailsPage");
        }


        /// <summary>
        /// Renders the questions and closes all open popups when a TrialNonWeatherQA sends
        /// "Question".
        /// </summary>
        private void InitializeTrialViewNonWeatherQuestion()
        {
            try
            {
                SetTrialQuestionAndObservationData();
                // Subscribing again on each appearance keeps the same subscriber key, and the
                // handler only closes popups.
                MessagingCenter.Subscribe<TrialNonWeatherQA>(this, "Question", async (sender) =>
                {
                    await PopupNavigation.PopAllAsync();
                });
                BusyIndicator.IsRunning = false;
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }
        }

        /// <summary>
        /// Rebuilds the question area from the session question set, sorted by Order.
        /// </summary>
        public void SetTrialQuestionAndObservationData()
        {
            try
            {
                SetObservationDate();
                var trialQuestionSet = (QuestionSetModel)SessionManager.GetObjectFromSession(Keys.TrialQuestionSet);
                // An absent question set throws here, and the exception is logged under the
                // observation-date message.
                orderedtrialQuestionSet = trialQuestionSet.Questions.OrderBy(o => o.Order).ToList();

                // Clearing first prevents duplicate question blocks on repeated appearances.
                stackLayout.Children.Clear();
                var trialNonWeatherQA = new TrialNonWeatherQA();
                // With no questions, the area stays empty.
                if (orderedtrialQuestionSet.Count > 0)
                {
                    stackLayout.Children.Add(trialNonWeatherQA.GenerateTrialNonWeatherQA(QuestionsType.Maize, null, trialQuestionSet.QuestionSetId, orderedtrialQuestionSet, true, false));
                }
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex, TextResources.Validations_observationDate);
            }
        }


        #region Activity-Clock pop UP
        /// <summary>
        /// Resets the clock popup to a new time log with the observation-type list reloaded and
        /// nothing selected. The task-type picker stays hidden.
        /// </summary>
        public void BindClockActivationPopupData()
        {
            try
            {
                timeLog = new TimeLogModel();
                var results = COMMON_SERVICE.GetObservationTypes();
                stopTimePicker.Time = DateTime.Now.TimeOfDay;
                task_types.Items.Clear();
                observation_type.Items.Clear();
                foreach (var observationtype in results)
                {
                    observation_type.Items.Add(observationtype.Name);
                }
                task_types.IsVisible = false;
                observation_type.IsEnabled = true;
                localBackButton.IsEnabled = true;
                // A zero argument shows the timer view and clears the selection, the total and the
                // task hint.
                ResetManualTimeLogEdits(0);
            }

            catch (Exception ex)
            {
                CommonMethods.LogException(ex, TextResources.fetch_observation_error);
            }
        }

        /// <summary>
        /// The action sheet switches between the timer view, where the clock times are reset to
        /// now, and the manual view, which opens for any of the other edit choices. Cancel changes
        /// nothing.
        /// </summary>
        private async void Timer_Tapped(object sender, EventArgs e)
        {
            try
            {
                string result = await DisplayActionSheet(TextResources.changeTime_clocActivity, TextResources.isSave_Cancel, TextResources.isSave_Yes, TextResources.changeStartTime_clockActivity, TextResources.changeStopTime_clickActivity, TextResources.changeSubmissionDate_clickActivity);
                if (result == TextResources.changeTime_clocActivity)
                {
                    startTimePicker.Time = DateTime.Now.TimeOfDay;
                    stopTimePicker.Time = DateTime.Now.TimeOfDay;
                    timerStack.IsVisible = true;
                    manualStack.IsVisible = false;
                    DatePickerManualTimeLog.Time = DateTime.Now.TimeOfDay;
                    DatePickerManualTimeLog.Date = DateTime.Now.Date;
                }
                else if (result == TextResources.isSave_Yes
                    || result == TextResources.changeStartTime_clockActivity
                    || result == TextResources.changeStopTime_clickActivity
                    || result == TextResources.changeSubmissionDate_clickActivity)
                {
                    timerStack.IsVisible = false;
                    manualStack.IsVisible = true;
                    log_Hours.Text = TextResources.HourLog;
                    DatePickerManualTimeLog.Time = DateTime.Now.TimeOfDay;
                    DatePickerManualTimeLog.Date = DateTime.Now.Date;
                    // The label is filled only while task_types is visible; otherwise it is left
                    // empty.
                    text.Text = task_types.IsVisible == true ? result == TextResources.changeTime_clocActivity ? TextResources.SubmissionTime : TextResources.changeTime_clocActivity : "";

                    // Every edit-mode switch recolours the last-posted button and hides it until a
                    // task is chosen again.
                    lastPostedColor = Color.FromHex("#D95D9B");
                    LastPostedButton.TextColor = lastPostedColor;
                    ToggleLastPosttedButton(false);
                }
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }
        }

        /// <summary>
        /// Only user edits, while the picker has focus, recalculate the total, so setting Time from
        /// code does not overwrite it. The back button is disabled once the start time is edited.
        /// </summary>
        private void startTimePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (startTimePicker.IsFocused == true)
            {
                // The total stays empty while the task entry still shows the hint, meaning no task
                // has been given.
                totalLog.Text = observation.Text == TextResources.selectTask_Hint ? "" : CommonMethods.CalculateLogedTime(startTimePicker.Time, stopTimePicker.Time);
                localBackButton.IsEnabled = false;
            }
        }

        private void stopTimePicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (stopTimePicker.IsFocused == true)
            {
                totalLog.Text = observation.Text == TextResources.selectTask_Hint ? "" : CommonMethods.CalculateLogedTime(startTimePicker.Time, stopTimePicker.Time);
            }
        }


        #endregion

        #region MANUAL TIME LOG EDITS

        /// <summary>
        /// Sets the instruction label for the chosen manual edit. Only the plain "Yes" choice
        /// switches to the manual view; the other choices reset to the timer view.
        /// </summary>
        private async void ManualHour_Tapped(object sender, EventArgs e)
        {
            try
            {
                string action = await DisplayActionSheet(TextResources.manulaLogEdit_Label, TextResources.isSave_Cancel, null, TextResources.isSave_Yes, TextResources.manulaLogEdit_Minute, TextResources.manulaLogEdit_Total, TextResources.manulaLogEdit_Date);
                if (action == TextResources.isSave_Yes
                    || action == TextResources.manulaLogEdit_Minute
                    || action == TextResources.manulaLogEdit_Total
                    || action == TextResources.manulaLogEdit_Date)
                {
                    if (action == TextResources.manulaLogEdit_Minute)
                        additionalLabel.Text = TextResources.Label_Encter_Time_in_minutes;
                    else if (action == TextResources.manulaLogEdit_Date)
                        additionalLabel.Text = TextResources.Label_Update_Date;
                    else if (action == TextResources.manulaLogEdit_Total)
                        additionalLabel.Text = TextResources.Label_Update_Start_and_End_Time;
                    else
                        additionalLabel.Text = TextResources.Label_Encter_Time_in_hours;

                    ResetManualTimeLogEdits(action == TextResources.isSave_Yes ? 1 : 0);
                }

            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }
        }

        /// <summary>
        /// A non-zero argument shows the manual view; zero shows the timer view and clears every
        /// selection.
        /// </summary>
        private void ResetManualTimeLogEdits(int logHourCheck)
        {
            if (logHourCheck != 0)
            {
                timerStack.IsVisible = false;
                manualStack.IsVisible = true;
            }
            else
            {
                timerStack.IsVisible = true;
                manualStack.IsVisible = false;
                totalLog.Text = "";
                observation_type.SelectedIndex = -1;
                lbl_activity_type.Text = "";
                observation.Text = TextResources.selectTask_Hint;
                btn_LogWork.IsVisible = false;
            }
        }

        /// <summary>
        /// A total that does not parse as a decimal is rejected and cleared.
        /// </summary>
        private void totalLog_Completed(object sender, EventArgs e)
        {
            bool n = decimal.TryParse(totalLog.Text, out decimal value);

            if (!n)
            {
                DisplayAlert(TextResources.alert_label, TextResources.Validations_manual_logedit_minute_hour, TextResources.ok_text);
                totalLog.Text = "";
            }
        }

        /// <summary>
        /// The last-posted button appears only after the user focuses the task entry with an
        /// activity type already chosen.
        /// </summary>
        private void observation_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (observation.IsFocused == true && observation_type.SelectedItem != null && !string.IsNullOrEmpty(lbl_activity_type.Text))
            {
                ToggleLastPosttedButton(true);
            }
        }
        #endregion

        /// <summary>
        /// The string argument is the chosen type name. Its ID is stored on the time log before the
        /// selection is checked.
        /// </summary>
        private void observation_type_TypeChanged(object sender, string e)
        {
            try
            {
                timeLog.ActivityType = COMMON_SERVICE.GetObservationTypeID(e);
                lbl_activity_type.Text = e;

                if (observation_type.SelectedItem != null)
                {
                    btn_LogWork.IsVisible = true;
                    observation.Text = TextResources.selectTask_Hint;
                }
                else
                {
                    DisplayAlert(TextResources.alert_label, TextResources.clockActivation_validation, TextResources.ok_text);
                }
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }
        }

        /// <summary>
        /// Saves only when real task text replaces the hint. After a successful save the popup
        /// closes and the form goes back to its blank state, ready for the next entry.
        /// </summary>
        private async void observation_Completed(object sender, EventArgs e)
        {
            try
            {
                // Colour marking valid input, used the same way in observation_Unfocused.
                observation.TextColor = Color.FromHex("#331F6F");
                if (observation.Text != TextResources.selectTask_Hint)
                {
                    bool success = await SaveTimeEntry();
                    if (success)
                    {
                        ToggleLocalBackButton(localBackButton);
                        await Clock_Popup.PopAsync();

                        if (task_recording.IsVisible == false)
                            task_recording.IsVisible = true;

                        PageNote.IsVisible = false;
                        stopTimePicker.Time = DateTime.Now.TimeOfDay;

                        observation_type.SelectedIndex = -1;
                        lbl_activity_type.Text = "";
                        observation.Text = TextResources.selectTask_Hint;
                        btn_LogWork.IsVisible = false;

                        DatePickerManualTimeLog.Time = DateTime.Now.TimeOfDay;
                        DatePickerManualTimeLog.Date = DateTime.Now.Date;
                        this.totalLog.Text = null;

                        lastPostedColor = Color.FromHex("#D95D9B");
                        LastPostedButton.TextColor = lastPostedColor;
                        ToggleLastPosttedButton(false);
                    }
                }

            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex, TextResources.save_timesheet_error);
            }

        }

        /// <summary>
        /// Leaving the task entry saves it as if Completed had fired. The hint text stays red to
        /// flag that no task has been entered.
        /// </summary>
        private void observation_Unfocused(object sender, FocusEventArgs e)
        {
            observation.TextColor = observation.Text != TextResources.selectTask_Hint ? Color.FromHex("#331F6F") : Color.Red;
            if (observation.Text != TextResources.selectTask_Hint)
            {
                observation_Completed(null, null);
            }
        }

        /// <summary>
        /// When today is on or outside either trial boundary, the popup date falls back to the
        /// trial end date; otherwise it uses today.
        /// </summary>
        private void SetPopUpDateFromTrialDate()
        {
            try
            {
                // Null trial dates throw when cast, and the exception is logged.
                trialStartDate = COMMON_SERVICE.ConvertStringToDate((DateTime)trialDetails.StartDate);
                trialEndDate = COMMON_SERVICE.ConvertStringToDate((DateTime)trialDetails.EndDate);
                todayTaskDate = DateTime.Now;
                if (todayTaskDate <= trialStartDate || todayTaskDate >= trialEndDate)
                {
                    settingsdatepicker.Date = trialEndDate;
                    ActClockPopUpTitle.Text = TextResources.activityClock_Layout_title + settingsdatepicker.Date.Date;
                }
                else
                {
                    settingsdatepicker.Date = todayTaskDate.Date;
                    ActClockPopUpTitle.Text = TextResources.activityClock_Layout_title + todayTaskDate.Date;
                }
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }
        }

        /// <summary>
        /// Moves the popup date to today only when today is inside the trial range; otherwise the
        /// existing picker date and title are kept.
        /// </summary>
        private void SetPopUpDateFromTrialDateRange()
        {
            try
            {
                trialStartDate = COMMON_SERVICE.ConvertStringToDate((DateTime)trialDetails.StartDate);
                trialEndDate = COMMON_SERVICE.ConvertStringToDate((DateTime)trialDetails.EndDate);
                todayTaskDate = DateTime.Now;
                if (todayTaskDate >= trialStartDate && todayTaskDate <= trialEndDate)
                {
                    settingsdatepicker.Date = todayTaskDate.Date;
                    ActClockPopUpTitle.Text = TextResources.activityClock_Layout_title + todayTaskDate.Date;
                }
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }
        }

        #region Clock Activation Popup
        /// <summary>
        /// Opens the clock popup with a cleared form. The date can be changed only when the user
        /// came from the schedule page.
        /// </summary>
        private void TaskRecording_Tapped(object sender, EventArgs e)
        {
            try
            {
                text.Text = "";
                observation_type.SelectedIndex = -1;
                observation.Text = "";
                localBackButton.IsEnabled = true;

                if (CommonMethods.lastLinkbeforeCalenderPage == "SchedulePage")
                {
                    settingsdatepicker.IsEnabled = true;
                }
                else
                {
                    settingsdatepicker.IsEnabled = false;
                }
                Clock_Popup.PushAsync();
                // Binding happens after the push; the task types must be loaded before
                // SetObservationTypesEnableDisable reads them.
                BindDyamicTaskTypes();
                SetObservationTypesEnableDisable();

            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }

        }

        /// <summary>
        /// Loads task subtypes for the trial-details page type, adding each distinct subtype once.
        /// </summary>
        private void BindDyamicTaskTypes()
        {
            try
            {
                var results = COMMON_SERVICE.GetPageTypesAndTypes(CommonMethods.GetPageTypeId(PageTypes.Trail_Details), false, true);
                task_types.Items.Clear();
                observation_type.Items.Clear();
                observationTypes.Clear();

                foreach (var recordtype in results)
                {
                    if (!observationTypes.Contains(recordtype.RecordSubType))
                    {
                        observationTypes.Add(recordtype.RecordSubType);
                        task_types.Items.Add(recordtype.RecordSubType);
                    }
                }
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex, TextResources.clockActivity_dynamicTaskType_error);
            }
        }
        /// <summary>
        /// Berry formation is checked before harvest and takes priority. Either one locks the
        /// activity type to its matching observation type, and the ID is 0 if no such type exists.
        /// Otherwise the user chooses freely.
        /// </summary>
        private void SetObservationTypesEnableDisable()
        {
            List<int> berryFormation;
            // The enum name has underscores replaced by spaces so that it matches the stored
            // subtype text.
            if (observationTypes.Contains(RecordSubType.BerryFormation.ToString("g").Replace("_", " ")))
            {
                berryFormation = (from ot in COMMON_SERVICE.GetObservationTypes()
                                  where ot.Name == TextResources.BerryFormation_RecordTypeName
                                  select ot.ObservationTypeId).ToList();
                observation_type.IsEnabled = false;
                observation_type.Title = berryFormation.Count > 0 ? COMMON_SERVICE.GetObservationTypeName(berryFormation.FirstOrDefault()) : "";
                timeLog.ActivityType = berryFormation.Count > 0 ? COMMON_SERVICE.GetObservationTypeID(observation_type.Title) : 0;
                lbl_activity_type.Text = berryFormation.Count > 0 ? COMMON_SERVICE.GetObservationTypeName(berryFormation.FirstOrDefault()) : "";
            }
            else if (observationTypes.Contains(RecordSubType.Harvest.ToString("g")))
            {
                berryFormation = (from ot in COMMON_SERVICE.GetObservationTypes()
                                  where ot.Name == TextResources.Harvest_RecordTypeName
                                  select ot.ObservationTypeId).ToList();
                observation_type.IsEnabled = false;
                observation_type.Title = berryFormation.Count > 0 ? COMMON_SERVICE.GetObservationTypeName(berryFormation.FirstOrDefault()) : "";
                timeLog.ActivityType = berryFormation.Count > 0 ? COMMON_SERVICE.GetObservationTypeID(observation_type.Title) : 0;
                lbl_activity_type.Text = berryFormation.Count > 0 ? COMMON_SERVICE.GetObservationTypeName(berryFormation.FirstOrDefault()) : "";
            }
            else
            {
                observation_type.IsEnabled = true;
                observation_type.Title = "";
                lbl_activity_type.Text = "";
            }
        }
        #endregion

        #region Local Calendar and Clock inteegration
        /// <summary>
        /// Inverts both visibility and enabled state of the given button.
        /// </summary>
        private void ToggleLocalBackButton(Button localBackButton)
        {
            localBackButton.IsVisible = localBackButton.IsVisible == true ? false : true;
            localBackButton.IsEnabled = localBackButton.IsEnabled == true ? false : true;
        }

        /// <summary>
        /// Each tap flips whether the start and stop times can be edited, along with the edit icon
        /// and the save button.
        /// </summary>
        private void ClockEditToggle_Tapped(object sender, EventArgs e)
        {
            startTimePicker.IsEnabled = startTimePicker.IsEnabled == true ? false : true;
            stopTimePicker.IsEnabled = stopTimePicker.IsEnabled == true ? false : true;

            // The current icon state is read from the image source's string form.
            editImage.Source = editImage.Source.ToString().Contains("Edit_Enabled") ? ImageSource.FromFile("Edit_Disabled.png") : ImageSource.FromFile("Edit_Enabled.png");
            saveButton.IsVisible = saveButton.IsVisible == true ? false : true;
            lastPostedColor = Color.FromHex("#D95D9B");
            LastPostedButton.TextColor = lastPostedColor;
            ToggleLastPosttedButton(false);
        }

        #endregion

        #region Daily effort template
        /// <summary>
        /// Row layout for daily effort: a date column followed by working-hours and travel-time
        /// entries in equal thirds.
        /// </summary>
        private DataTemplate CreateDailyEffortTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var dateLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(dateLabel, 0);
                Grid.SetColumn(dateLabel, 0);
                // For example 5 March on a Tuesday shows as "05 Mar, Tue".
                dateLabel.SetBinding(Label.TextProperty, new Binding("Date", stringFormat: "{0:dd MMM, ddd}"));
                grid.Children.Add(dateLabel);

                grid.Children.Add(CreateEffortEntry("WorkingHours", 1));
                grid.Children.Add(CreateEffortEntry("TravelTime", 2));

                return grid;
            });
        }

        /// <summary>
        /// Builds an HH:MM entry bound to the named property. The mapping name is also stored on
        /// the entry itself.
        /// </summary>
        private CustomTimeEntry CreateEffortEntry(string mappingName, int column)
        {
            var entry = new CustomTimeEntry
            {
                Placeholder = "HH:MM",
                ReturnType = ReturnType.Done,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 40d,
                WidthRequest = GetEffortEntryWidth()
            };
            Grid.SetColumn(entry, column);
            entry.SetValue(CustomTimeEntry.MappingNameProperty, mappingName);
            entry.FontSize = Device.GetNamedSize(NamedSize.Small, entry);
            entry.SetBinding(Entry.TextProperty, new Binding(mappingName, converter: FindEffortConverter()));
            return entry;
        }

        /// <summary>
        /// Platforms other than Android and UWP get a width request of 0.
        /// </summary>
        private static double GetEffortEntryWidth()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    return 75d;
                case Device.UWP:
                    return 85d;
                default:
                    return 0d;
            }
        }

        /// <summary>
        /// Looks in page resources first, then application resources. Null means the binding runs
        /// without a converter.
        /// </summary>
        private IValueConverter FindEffortConverter()
        {
            object converter;
            if (Resources != null && Resources.TryGetValue("effortConverted", out converter))
                return converter as IValueConverter;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue("effortConverted", out converter))
                return converter as IValueConverter;
            return null;
        }
        #endregion

        #region object Cleaner
        /// <summary>
        /// Walks the fixed nesting of the question layout, from grid to frame to stack, and clears
        /// the answered and error state on date and time pickers. Any other layout shape is
        /// skipped.
        /// </summary>
        private void ObjectCleanUp(ContentView grids)
        {
            foreach (var parentGrid in (grids.Content as Grid).Children)
            {
                if (parentGrid is Grid)
                {
                    // Iterates over a copy of the children.
                    foreach (var childElement in (parentGrid as Grid).Children.ToArray())
                    {
                        if (childElement is Frame)
                        {
                            foreach (var frameChild in ((childElement as Frame).Content as StackLayout).Children)
                            {
                                if (frameChild is StackLayout)
                                {
                                    foreach (var Ans in (frameChild as StackLayout).Children)
                                    {
                                        if (Ans is ObservationsCustomDatePicker)
                                        {
                                            var obj = ((Ans ?? null) as ObservationsCustomDatePicker);
                                            (obj.BindingContext as TrialObservationChildControlsModel).IsAnswered = false;
                                            (obj.BindingContext as TrialObservationChildControlsModel).ErrorMessage = "";
                                            (obj.BindingContext as TrialObservationChildControlsModel).IsError = false;

                                        }
                                        else if (Ans is ObservationsCustomTimePicker)
                                        {
                                            var obj = ((Ans ?? null) as ObservationsCustomTimePicker);
                                            (obj.BindingContext as TrialObservationChildControlsModel).IsAnswered = false;
                                            (obj.BindingContext as TrialObservationChildControlsModel).ErrorMessage = "";
                                            (obj.BindingContext as TrialObservationChildControlsModel).IsError = false;

                                        }
                                    }
                                }
                                else if (frameChild is ObservationsCustomDatePicker)
                                {
                                    var obj = ((frameChild ?? null) as ObservationsCustomDatePicker);
                                    (obj.BindingContext as TrialObservationChildControlsModel).IsAnswered = false;
                                    (obj.BindingContext as TrialObservationChildControlsModel).ErrorMessage = "";
                                    (obj.BindingContext as TrialObservationChildControlsModel).IsError = false;

                                }
                                else if (frameChild is ObservationsCustomTimePicker)
                                {
                                    var obj = ((frameChild ?? null) as ObservationsCustomTimePicker);
                                    (obj.BindingContext as TrialObservationChildControlsModel).IsAnswered = false;
                                    (obj.BindingContext as TrialObservationChildControlsModel).ErrorMessage = "";
                                    (obj.BindingContext as TrialObservationChildControlsModel).IsError = false;

                                }

                            }
                        }

                        else if (childElement is CustomDatePicker)
                        {
                            var refe = ((childElement ?? null) as CustomDatePicker);
                            (refe.BindingContext as TrialObservationChildControlsModel).IsAnswered = false;
                            (refe.BindingContext as TrialObservationChildControlsModel).ErrorMessage = "";
                            (refe.BindingContext as TrialObservationChildControlsModel).IsError = false;

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Leaving the page clears the last-visited link and the session question set, so the next
        /// trial starts fresh. If clean-up throws, the back press returns false after logging.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            try
            {
                CommonMethods.SaveLastVisistedLink("");
                SessionManager.saveObjectInSession(Keys.TrialQuestionSet, null);
                ObjectCleanUp(stackLayout);
                return base.OnBackButtonPressed();
            }
            catch (Exception ex)
            {
                CommonMethods.LogException(ex);
            }
            return false;
        }
        #endregion
        #region weather summary
        /// <summary>
        /// The tap parameter must contain a '|'. The text after the first '|' is sent as the query
        /// of the weather observation site, and only after the user confirms.
        /// </summary>
        private async void GotoMoreRainOrWaterApp(object sender, EventArgs e)
        {
            var image = (Image)sender;
            string mdLink = image.GestureRecognizers.OfType<TapGestureRecognizer>().Select(t => (string)t.CommandParameter).FirstOrDefault();
            var dialogHandlerButtons = new DialogHandlerButtons()
            {
                CancelText = "Cancel",
                OkText = "Yes",
                Message = TextResources.NavigationToOtherApp,
            };
            var alertResult = await DialogServiceRef.OkCancelAlert(dialogHandlerButtons);

            if (alertResult == true)
            {
                // A parameter without '|' throws here.
                var dataforeFC = mdLink.Split('|')[1];
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri(@"https://weather.example/app/weather/observations?" + dataforeFC));
            }
        }
        #endregion
    }
}
