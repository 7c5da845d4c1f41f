/*
 * These unit tests call CommonHelper and TimesheetDateHelper directly, without an app session.
 * CompleteDeviation builds a deviation that passes validation, and each test breaks one field to
 * pin down the message IsValidDeviation returns. The timesheet cases fix how time strings become
 * decimal hours and back.
 */
using System.Linq;
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.Helpers;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>Rules in Helpers that the deviation and timesheet jobs rest on.</summary>
    public class HelperRuleTests
    {
        /// <summary>
        /// Reference type EAS-01 is valid with an empty reference, while EAS-02 needs one.
        /// </summary>
        private static Deviation CompleteDeviation(string referenceTypeCode = "EAS-01", string reference = "")
        {
            return new Deviation
            {
                Timing = "Before application",
                ReferenceTypeCode = referenceTypeCode,
                Reference = reference,
                CategoryCode = "APP",
                DescriptionCode = "APP-01",
                DescriptionDetails = "Nozzle blocked",
                ReasonCode = "RSN-01",
                ReasonDetails = "Equipment"
            };
        }

        [Fact]
        public void ValidDeviationNeedsEveryMandatoryFieldAndAReferenceOnlyForDependentTypes()
        {
            Assert.Equal(string.Empty, CommonHelper.IsValidDeviation(CompleteDeviation()));
            Assert.Equal("Please fill missing fields.", CommonHelper.IsValidDeviation(CompleteDeviation("EAS-02")));
            Assert.Equal(string.Empty, CommonHelper.IsValidDeviation(CompleteDeviation("EAS-02", "REF-7")));

            var noReason = CompleteDeviation();
            // Whitespace-only details count as missing.
            noReason.ReasonDetails = " ";
            Assert.Equal("Please fill missing fields.", CommonHelper.IsValidDeviation(noReason));
            Assert.Equal("No deviation.", CommonHelper.IsValidDeviation(null));
        }

        [Fact]
        public void DeviationFreeTextIsLimitedInLength()
        {
            var longTiming = CompleteDeviation();
            // This is one over the 500-character limit; the description details below go one over
            // 1000.
            longTiming.Timing = new string('t', 501);
            Assert.Equal("Timing field cannot exceed 500 characters.", CommonHelper.IsValidDeviation(longTiming));

            var longDetails = CompleteDeviation();
            longDetails.DescriptionDetails = new string('d', 1001);
            Assert.Equal("Description details field cannot exceed 1000 characters.", CommonHelper.IsValidDeviation(longDetails));
        }

        [Fact]
        public void IndexOfWorksOnIteratorsAndQueries()
        {
            var items = new[] { "a", "b", "c" };
            Assert.Equal(1, items.Select(item => item).IndexOf(items[1]));
            // Where drops b, so its index is -1 even though the source array holds it at position
            // 1.
            Assert.Equal(-1, items.Where(item => item != "b").IndexOf(items[1]));
        }

        [Fact]
        public void TimesheetHoursReadAsHoursAndMinutesOrDecimalsUpToADay()
        {
            // 45 minutes is 0.75 hours, giving 1.75, and 7.456 is expected rounded to 7.46.
            Assert.Equal(1.75, TimesheetDateHelper.GetDecimalFromTimeString("1:45"));
            Assert.Equal(7.46, TimesheetDateHelper.GetDecimalFromTimeString("7.456"));
            // Times past 24:00, minutes of 60 and decimals over 24 all give null.
            Assert.Null(TimesheetDateHelper.GetDecimalFromTimeString("24:01"));
            Assert.Null(TimesheetDateHelper.GetDecimalFromTimeString("1:60"));
            Assert.Null(TimesheetDateHelper.GetDecimalFromTimeString("25"));
            // 0.999 hours is 59.94 minutes, which the test expects rounded up into the hour as
            // 02:00.
            Assert.Equal("02:00", TimesheetDateHelper.GetTimeStringFromDecimal(1.999));
        }
    }
}
