/*
 * Web result carrying a list of activity models, serialized under the data member name ACTS.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using FensaRex.DataContext.Models;

namespace FensaRex.Services.Contexts
{
    [DataContract]
    public class EsmActivitySearchResult:BELRAVELWebResultBase
    {
        [DataMember(Name = "ACTS")]
        public IEnumerable<ActivityModel> Activities { get; set; }
    }
}
