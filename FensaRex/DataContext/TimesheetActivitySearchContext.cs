namespace FensaRex.DataContext
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Search Context serializable to JSON to fetch the required timesheet activities
    /// for service and project header
    /// </summary>
    [DataContract]
    public class TimesheetActivitySearchContext
    {
        /// <summary>
        /// Activity Description containing keyword
        /// </summary>
        /// <value>The keyword.</value>
        [DataMember(Name = "KW")]
        public string Keyword { get; set; }

        /// <summary>
        /// Gets or sets the name of the activity.
        /// </summary>
        /// <value>The name of the activity.</value>
        [DataMember(Name = "AN")]
        public string ActivityName { get; set; }

        /// <summary>
        /// Gets or sets the activity types.
        /// </summary>
        /// <value>The activity types.</value>
        [DataMember(Name = "AT")]
        public IEnumerable<string> ActivityTypes { get; set; }

        /// <summary>
        /// Gets or sets the activity categories.
        /// </summary>
        /// <value>The activity categories.</value>
        [DataMember(Name = "AC")]
        public IEnumerable<string> ActivityCategories { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is ESM Activity.
        /// </summary>
        /// <value><c>true</c> if  ESM Activity; otherwise, <c>false</c>.</value>
        [DataMember(Name = "IEA")]
        public bool IsEsmActivity { get; set; }
    }
}
