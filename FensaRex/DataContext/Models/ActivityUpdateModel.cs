/*
 * Data contract carrying one activity's code, the field values to update, file upload contexts and
 * an ad hoc flag, each serialized under a short member name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using FensaRex.Services.Contexts;

namespace FensaRex.DataContext.Models
{
    [DataContract()]
    public class ActivityUpdateModel
    {
        [DataMember(Name = "AC")]
        public string ActivityCode { get; set; }
        [DataMember(Name = "UMCD")]
        public IEnumerable<MemberContextDto> UpdateMemberContextDtos { get; set; }
        [DataMember(Name = "UC")]
        public IEnumerable<FileUploadContext> FileUploadContexts { get; set; }
        [DataMember(Name = "IAEA")]
        public bool IsAdhocEsmActivity { get; set; }
    }
}
