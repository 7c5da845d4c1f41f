/*
 * Bindable data contract holding one field's value and old value, its source field code and its
 * update and conflict flags, serialized under short names. Name, PrimaryCode, SelectionData and
 * IsEdited are not DataMembers, so they stay local.
 */
using System.Runtime.Serialization;

namespace FensaRex.DataContext.Models
{
    [DataContract()]
    public class MemberContextDto : ModelBase
    {
        [DataMember(Name = "Va")]
        public object Value { get; set; }
        [DataMember(Name = "DSFC")]
        public string DataSourceFieldCode { get; set; }
        [DataMember(Name = "DNU")]
        public bool DoNotUpdate { get; set; }
        [DataMember(Name = "IC")]
        public bool IgnoreConflict { get; set; }
        [DataMember(Name = "TOF")]
        public string TypeOfValue { get; set; }
        [DataMember(Name = "OV")]
        public object OldValue { get; set; }

        // Shown on the conflict page; not part of the wire contract.
        public string Name { get; set; }
        public string PrimaryCode { get; set; }
        private string selectionData;
        /// <summary>
        /// The only member that raises change notification, so a binding updates when selection
        /// data is replaced after creation.
        /// </summary>
        public string SelectionData
        {
            get { return selectionData; }
            set { selectionData = value; NotifyPropertyChanged(); }
        }
        public bool IsEdited { get; set; }
    }
}
