/*
 * Timesheet data contract. It builds timesheet activities for an interval from activity models and
 * their tasks, optionally keeping deleted ones. It generates task models from activities,
 * optionally saving them, and maps one activity model to its tasks.
 */
using System.Collections.Generic;
using FensaRex.DataContext;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.Helpers;

namespace FensaRex.Services
{
    public interface ITimeTrackingDataService
    {
        IEnumerable<TimeSheetActivity> GetTimesheetActivities(List<TimeSheetActivity> timesheetActivityModels, bool isDeletedActivitiesRequired, TimesheetInterval timesheetInterval, List<TimeSheetActivityTask> timeSheetActivityTasks);
        List<TimesheetTaskModel_Droid> GetTimeSheetTasks(List<TimeSheetActivity> models, bool saveGeneratedTasks);
        IEnumerable<TimeSheetActivityTask> MapTimeSheetActivityTasks(TimesheetActivityModel timesheetActivityModel);
    }
}
