/*
 * Search request carrying one activity keyword, serialized under the name SAK.
 */
using System.Runtime.Serialization;

namespace FensaRex.Services.Contexts
{
    [DataContract]
    public class EsmActivitySearchContext
    {
        [DataMember(Name = "SAK")]
        public string SearchActivityKeyWord { get; set; }
    }
}
