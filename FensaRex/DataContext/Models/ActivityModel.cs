/*
 * Data-contract activity that adds its available fields and a key under the short names "AF" and
 * "Key". It also adds two read-only display strings built from members inherited from Activity.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using FensaRex.Helpers;

namespace FensaRex.DataContext.Models
{
    [DataContract]
    public class ActivityModel : Activity
    {
        [DataMember(Name = "AF")]
        public ObservableCollection<MemberContextDto> AvailableFields { get; set; }
        [DataMember(Name = "Key")]
        public ModelKey Key { get; set; }
        /// <summary>
        /// The code and name come from Activity; PrimaryCode "A1" and PrimaryName "Spray" give "A1
        /// : Spray".
        /// </summary>
        public string ActivityCodeAndName { get { return string.Format("{0} : {1}", PrimaryCode, PrimaryName); } }
        /// <summary>
        /// Uses the parent's code instead, so ParentActivityCode "T9" with the same name gives "T9
        /// : Spray".
        /// </summary>
        public string TrialCodeAndActivityName { get { return string.Format("{0} : {1}", ParentActivityCode, PrimaryName); } }
    }
}
