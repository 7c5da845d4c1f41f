/*
 * Lookup category with code, name and type code, serialized under the names "Code", "Name" and
 * "TC".
 */
using System.Runtime.Serialization;

namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    [DataContract()]
    public class ActivityCategory : ILookupItem
    {
        [DataMember(Name = "Code")]
        public string Code { get; set; }
        [DataMember(Name = "Name")]
        public string Name { get; set; }
        [DataMember(Name = "TC")]
        public string TypeCode { get; set; }
    }
}
