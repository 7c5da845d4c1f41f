namespace FensaRex.DataContext
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using FensaRex.DataContext.Models;

    /// <summary>
    /// Search result serializable to JSON fetched before device was used i.e. mobile is not the data modfier
    /// </summary>
    /// <seealso cref="FensaRex.DataContext.Models.BELRAVELWebResultBase" />
    [DataContract]
    public class TimesheetActivitySearchResult : BELRAVELWebResultBase
    {
        /// <summary>
        /// Gets or sets the time sheet activities.
        /// </summary>
        /// <value>The time sheet activities.</value>
        [DataMember(Name = "TSA")]
        public List<TimeSheetActivity> TimeSheetActivities { get; set; }

        /// <summary>
        /// Gets or sets the message sent by back-end. e.g. previous day/future date restriction message
        /// </summary>
        /// <value>The message.</value>
        [DataMember(Name = "MSG")]
        public string Message { get; set; }
    }
}
