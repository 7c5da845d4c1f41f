/*
 * Builds Monday-based timesheet weeks counted back from a date, converts hour entries between
 * "h:mm" text and decimal hours, and works out how many hours remain for a task's day. Week
 * numbers come from the invariant calendar with the FirstDay rule, and GetStartAndEndOfWeek turns
 * a year and week number into dates that never cross 1 January or 31 December. So the first and
 * last week of a year can be short. GetAvailableHoursForTheDay reads the day's stored tasks
 * through App.Database.
 */
namespace FensaRex.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using FensaRex.DataContext;

    internal static class TimesheetDateHelper
    {
        #region Methods For Week Dates

        /// <summary>
        /// Returns noOfWeeks weeks, counting back from the week holding inputDate, newest first;
        /// zero or negative gives an empty list.
        /// </summary>
        internal static List<TimesheetInterval> GetTimesheetWeeks(DateTime inputDate, int noOfWeeks)
        {
            List<TimesheetInterval> timesheetIntervals = new List<TimesheetInterval>();

            if (noOfWeeks > 0)
            {
                // With the FirstDay rule, week 1 is whatever part of the Monday-to-Sunday week
                // contains 1 January, possibly a single day.
                int weekNumber = GetWeekNumberOfTheYear(inputDate);

                for (int i = 0; i < noOfWeeks; i++)
                {
                    DateTime startOfWeek;
                    DateTime endOfWeek;

                    GetStartAndEndOfWeek(inputDate.Year, weekNumber, out startOfWeek, out endOfWeek);
                    TimesheetInterval timesheetInterval = new TimesheetInterval();
                    timesheetIntervals.Add(timesheetInterval);

                    timesheetInterval.StartDate = startOfWeek;
                    timesheetInterval.EndDate = endOfWeek;
                    timesheetInterval.WeekNumber = weekNumber;
                    // Year follows inputDate, which is moved back a year when week 1 is passed, so
                    // each interval carries the year its dates belong to.
                    timesheetInterval.Year = inputDate.Year;

                    // For new year
                    if (weekNumber == 1)
                    {
                        // Example: from 10 Jan 2024 with three weeks this yields week 2 (8–14
                        // Jan), week 1 (1–7 Jan), then 31 Dec 2023, which is week 53 (25–31 Dec
                        // 2023).
                        inputDate = new DateTime((inputDate.Year) - 1, 12, 31);
                        weekNumber = GetWeekNumberOfTheYear(inputDate);
                    }
                    else
                    {
                        weekNumber--;
                    }
                }
            }

            return timesheetIntervals;
        }

        /// <summary>
        /// Gets the weeks number of the year.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns>Total Number of week in the year.</returns>
        internal static int GetWeekNumberOfTheYear(DateTime dateTime)
        {
            // The invariant calendar keeps numbering independent of the device culture; because
            // week 1 may be partial, a year can reach week 53 or 54.
            return System.Globalization.DateTimeFormatInfo.InvariantInfo.Calendar.GetWeekOfYear(
                dateTime,
                System.Globalization.CalendarWeekRule.FirstDay,
                DayOfWeek.Monday);
        }

        /// <summary>
        /// Gets the start and end of week.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <param name="week">The week.</param>
        /// <param name="startOfWeek">The start of week.</param>
        /// <param name="endOfWeek">The end of week.</param>
        internal static void GetStartAndEndOfWeek(int year, int week, out DateTime startOfWeek, out DateTime endOfWeek)
        {
            // Zero or negative input yields default dates rather than an exception.
            if (week <= 0 || year <= 0)
            {
                startOfWeek = default;
                endOfWeek = default;
                return;
            }

            // firstweek is always 0 here, so week0 is always -1 and the estimate below is 1
            // January plus 7 × (week − 1) days.
            int firstweek = 0;

            // for the first monday
            DayOfWeek firstDayOfWeek = DayOfWeek.Monday; 
            DateTime firstDayOfYear = new DateTime(year, 1, 1);

            int week0 = 0;
            if (firstweek == 0)
            {
                week0--;
            }

            // Whether or not 1 January is a Monday, this estimate falls inside the requested week.
            // For example, week 53 of 2023 gives 31 Dec 2023, a Sunday in the 25–31 Dec week.
            startOfWeek = firstDayOfYear.AddDays((7 * (week + week0)));

            // if the Monday of that week is in the next year there is no such week; an estimate past
            // 31 December whose Monday is still in this year is the week holding 31 December
            if (startOfWeek.AddDays(-(((int)startOfWeek.DayOfWeek + 6) % 7)).Year > year)
            {
                startOfWeek = default;
                endOfWeek = default;
                return;
            }

            // get first day of week which is monday
            while ((startOfWeek.DayOfWeek != firstDayOfWeek) && (startOfWeek != firstDayOfYear))
            {
                // Walks back to the Monday, stopping at 1 January so a first week that starts
                // mid-week begins on 1 January.
                startOfWeek = startOfWeek.AddDays(-1);
            }

            // End week date
            endOfWeek = startOfWeek;

            if (endOfWeek.DayOfWeek == DayOfWeek.Sunday)
            {
                // A one-day week ends here. Example: 1 Jan 2023 is a Sunday, so week 1 of 2023 is
                // just 1 Jan.
                return;
            }

            do
            {
                endOfWeek = endOfWeek.AddDays(1);

                // Catches a week starting on a Monday 31 December: stepping to 1 January crosses
                // the year, so the end is put back to 31 December.
                if (endOfWeek.Year > endOfWeek.AddDays(-1).Year)
                {
                    endOfWeek = endOfWeek.AddDays(-1);
                    return;
                }
            }
            // Stops on the Sunday before the next Monday, or on 31 December for a last week cut
            // short by the year end.
            while (endOfWeek < new DateTime(year + 1, 1, 1).AddDays(-1)
                    && endOfWeek.AddDays(1).DayOfWeek != firstDayOfWeek);
        }

        #endregion

        #region Additional Time Validation

        /// <summary>
        /// Gets the decimal from time string.
        /// </summary>
        /// <param name="timeInString">The time in string.</param>
        /// <returns>Decimal version of the timeString</returns>
        public static double? GetDecimalFromTimeString(string timeInString)
        {
            // A null string throws here; callers must pass text.
            if (timeInString.Contains(":")) 
            {
                string[] timeArray = timeInString.Split(':');

                // More than one colon falls through to return null.
                if (timeArray.Length == 2)
                {
                    double hours;
                    bool isHourValid = double.TryParse(timeArray[0], out hours);
                    double minutes;
                    bool isMinsValid = double.TryParse(timeArray[1], out minutes);

                    // A part that fails to parse is treated as zero, so ":30" gives 0.5 and "8:"
                    // gives 8.
                    if (isHourValid)
                    {
                        if (hours < 0 || hours > 24)
                        {
                            return null;
                        }
                    }

                    if (isMinsValid)
                    {
                        if (minutes < 0 || minutes > 59)
                        {
                            return null;
                        }
                    }

                    if (isHourValid && isMinsValid)
                    {
                        // Allows exactly 24:00 but rejects anything past it, such as 24:01.
                        if (hours == 24 && minutes > 0)
                        {
                            return null;
                        }
                    }

                    double decimalMins = 0.0;

                    if (isMinsValid && minutes >= 0)
                    {
                        decimalMins = minutes / 60;
                    }

                    if (!isHourValid)
                    {
                        hours = 0;
                    }

                    // Example: "7:45" gives 7 + 45/60 = 7.75.
                    return hours + decimalMins;
                }
            }
            else
            {
                double parsedHours = 0.0;
                if (double.TryParse(timeInString, out parsedHours))
                {
                    if (parsedHours >= 0 && parsedHours <= 24)
                    {
                        // Plain numbers are rounded to two places, e.g. "1.239" gives 1.24.
                        double decimalVal = Math.Round(parsedHours, 2);
                        if (decimalVal <= 24)
                        {
                            return decimalVal;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the time string from decimal.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <returns>Value(Time) in hours and minutes.</returns>
        public static string GetTimeStringFromDecimal(double time)
        {
            // in 1.75 format
            // hours = 1
            double hours = Math.Truncate(time);
            // .75 * 60 = 45 minutes
            double minutes = (time - hours) * 60;

            // Minutes that round to 60 carry into the hour. For example, 1.999 gives 59.94
            // minutes, which rounds to 60, so the result is "02:00" rather than "01:60".
            double roundedMinutes = Math.Round(minutes);

            if (roundedMinutes >= 60)
            {
                hours++;
                minutes = roundedMinutes - 60;
            }

            string hourString = string.Format("{0:00}", hours);
            // Below 60, the unrounded minutes are rounded by the "00" format, e.g. 1.75 gives
            // "01:45".
            string minString = string.Format("{0:00}", minutes);

            return string.Format("{0}:{1}", hourString, minString);
        }

        #endregion

        /// <summary>
        /// GetAllDatesBetween
        /// </summary>
        /// <param name="timesheetInterval">The interval whose dates are listed.</param>
        /// <returns>Every date from the start date to the end date.</returns>
        internal static IEnumerable<DateTime> GetAllDatesBetween(TimesheetInterval timesheetInterval)
        {
            // Both ends are included and the start's time of day is kept; a start after the end
            // gives an empty list.
            List<DateTime> dates = new List<DateTime>();

            for (DateTime date = timesheetInterval.StartDate; date <= timesheetInterval.EndDate; date = date.AddDays(1))
            {
                dates.Add(date);
            }

            return dates;
        }

        /// <summary>
        /// The task's Date must have a value, or .Value throws. The result is 24 minus the hours of
        /// the other tasks stored for that date.
        /// </summary>
        internal static double GetAvailableHoursForTheDay(this TimeSheetActivityTask activityTask)
        {
            Guard.ArgumentNotNull(activityTask, nameof(activityTask));
            double availableHourForDay = 24;
            DateTime taskDate = activityTask.Date.Value.Date;
            // All tasks saved for the task's date, including this task itself when it is being
            // edited.
            List<TimeSheetActivityTask> timesheetsInDay = App.Database.GetTimesheetActivities(taskDate).ToList();

            // If edit mode, remove this activity
            TimeSheetActivityTask taskTobeRemoved = timesheetsInDay.FirstOrDefault(x => x.Id == activityTask.Id && x.SqlId == activityTask.SqlId && x.IncId == activityTask.IncId);

            if (taskTobeRemoved != null)
            {
                // Drops the stored copy of the task being edited, matched on Id, SqlId and IncId,
                // so its old hours are not counted against its own new entry.
                timesheetsInDay.Remove(taskTobeRemoved);
            }

            // Travel and working hours both count, and missing values count as zero. Example:
            // other tasks of 3.5 h and 2 h plus 0.25 h travel leave 24 − 5.75 = 18.25. Nothing
            // clamps the result, so it goes negative if stored hours exceed 24.
            return Math.Round(availableHourForDay - timesheetsInDay.Sum(t => 
            {
                double hour = 0.0;

                if (t.TravelTime.HasValue)
                {
                    hour += t.TravelTime.Value;
                }

                if (t.WorkingHours.HasValue)
                {
                    hour += t.WorkingHours.Value;
                }

                return hour;
            }), 2);
        }
    }

    /// <summary>
    /// One week range as built by GetTimesheetWeeks, with its week number and year.
    /// </summary>
    public class TimesheetInterval
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public int WeekNumber { get; set; }

        public int Year { get; set; }

        /// <summary>
        /// In a custom format "/" is the current culture's date separator, so ToString gives e.g.
        /// "25/12/2023 to 31/12/2023" where that separator is "/".
        /// </summary>
        private string DateFormat = "dd/MM/yyyy";

        public override string ToString()
        {
            return this.StartDate.ToString(DateFormat) + " to " + this.EndDate.ToString(DateFormat);
        }
    }
}
