/*
 * Prepares timesheet data. It attaches stored tasks to their activities, builds task rows that
 * carry category lookup lists from the app database, and stamps activity ids onto tasks.
 * GetTimesheetActivities replaces Tasks on the caller's activity objects, and
 * MapTimeSheetActivityTasks changes the given tasks in place, so callers see these changes in
 * their own objects. Failures are logged or shown in a dialog rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaRex.DataContext;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.Helpers;

namespace FensaRex.Services
{
    public class TimeTrackingDataService : ITimeTrackingDataService
    {
        /// <summary>
        /// Builds one task row per task of every activity, each carrying the lookup items of its
        /// activity's category list. With the save flag the rows are saved as well. Any exception
        /// stops the loop and returns the rows built so far.
        /// </summary>
        public List<TimesheetTaskModel_Droid> GetTimeSheetTasks(List<TimeSheetActivity> models, bool saveGeneratedTasks)
        {
            var taskslist = new List<TimesheetTaskModel_Droid>();
            try
            {
                foreach (TimeSheetActivity model in models)
                {
                    // Categories are loaded once per activity by its core activity type code and
                    // reused for all of that activity's tasks.
                    var categories =
                        App.Database.GetTimeTrackingCategories(model.CoreActivityTypeCode).ToList();
                    foreach (var task in model.Tasks)
                    {
                        // A fresh list of lookup items is built for each task, so no two rows
                        // share lookup objects.
                        var lookupitems = categories.Select(item => new LookupItem(item.Code, item.TimeSheetCategoryName,
                            item.TimeSheetCoreActivityTypeCode, item.TimeSheetActivityTypeCode,
                            item.TimeSheetActivityTypeName)).ToList();
                        var taskitem = new TimesheetTaskModel_Droid(task, model, lookupitems, true, false);
                        taskslist.Add(taskitem);
                    }
                }

                if (saveGeneratedTasks)
                {
                    // Nothing is removed: the list of rows whose deletions are saved is empty.
                    App.Database.SaveTimesheetDayWise(new ObservableCollection<TimesheetTaskModel_Droid>(taskslist), new List<TimesheetTaskModel_Droid>(), DateTime.Today);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Rows added before the failure are still returned,
                // and nothing is saved if the failure comes before the save.
                Logger.AddRecordToLog(ex.Message);
            }
            return taskslist;
        }

        /// <summary>
        /// Inclusive at both ends: for a range of day 1 to day 7, days 1 and 7 count and day 8 does
        /// not.
        /// </summary>
        private bool IsDateInBetween(DateTime fromDate, DateTime toDate, DateTime date)
            => !(date < fromDate) && !(date > toDate);

        /// <summary>
        /// True when the activity has neither start nor end, when it starts on or before the week
        /// start and has no end, or when the whole week lies between its start and end.
        /// </summary>
        private bool ShowFullWeekTasks(DateTime weekStartDate, DateTime weekEndDate, DateTime? activityStartDate, DateTime? activityEndDate)
        {
            if(!activityStartDate.HasValue && !activityEndDate.HasValue)
                return true;
            else if(activityStartDate <= weekStartDate && !activityEndDate.HasValue)
                return true;
            else
                if(activityStartDate != null)
            {
                // Comparisons with a null DateTime? are false, so an activity with only an end
                // date returns false. So does a start after the week start with no end. Example:
                // for week day 1 to 7, an activity from day 0 to day 10 gives true, and one from
                // day 0 to day 5 gives false.
                if(weekStartDate >= activityStartDate && weekEndDate <= activityEndDate)
                    return true;
            }
            return false;
        }

        public IEnumerable<TimeSheetActivity> GetTimesheetActivities(List<TimeSheetActivity> timesheetActivityModels, bool isDeletedActivitiesRequired, TimesheetInterval timesheetInterval, List<TimeSheetActivityTask> timeSheetActivityTasks)
        {
            try
            {
                // Leaving out deleted activities narrows the input into a new list. Otherwise the
                // caller's own list is returned.
                if(!isDeletedActivitiesRequired)
                    timesheetActivityModels = timesheetActivityModels.Where(x => !x.IsDeleted).ToList();
                if(timesheetActivityModels.Any())
                {
                    for (int index = 0; index < timesheetActivityModels.Count; index++)
                    {
                        var timesheetActivityModel = timesheetActivityModels[index];
                        List<TimeSheetActivityTask> activityTasks = new List<TimeSheetActivityTask>();
                        // Tasks are matched to the activity by TimesheetId equal to its Id. Tasks
                        // deleted from mobile are dropped unless deleted data is requested.
                        if (!isDeletedActivitiesRequired)
                            activityTasks = timeSheetActivityTasks.Where(x => x.TimesheetId == timesheetActivityModel.Id && !x.IsDeletedFromMobile).ToList();
                        else
                            activityTasks = timeSheetActivityTasks.Where(x => x.TimesheetId == timesheetActivityModel.Id).ToList();

                        // An activity with no matching tasks gets an empty list, never null.
                        timesheetActivityModel.Tasks = activityTasks;
                    }
                }

                return timesheetActivityModels;
            }
            catch (Exception exception)
            {
                // On any failure, such as a null list, the error is shown to the user and null is
                // returned instead of activities.
                ErrorMessageDialog.ShowError(exception);
            }

            return null;
        }

        public IEnumerable<TimeSheetActivityTask> MapTimeSheetActivityTasks(TimesheetActivityModel timesheetActivityModel)
        {
            var tasks = timesheetActivityModel.Tasks;
            // A null Tasks collection is returned as null. Otherwise each task is stamped in place
            // and the same collection is returned.
            if (tasks != null)
                foreach (var task in tasks)
                {
                    task.TimesheetId = timesheetActivityModel.Id;
                }
            return tasks;
        }
    }
}
