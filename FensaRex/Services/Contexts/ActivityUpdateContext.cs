/*
 * Update payload carrying an activity code, a set of member context items and a set of file upload
 * contexts, each with a short data member name.
 */
using FensaRex.DataContext.Models;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FensaRex.Services.Contexts
{
    public class ActivityUpdateContext
    {
        [DataMember(Name = "AC")]
        public string ActivityCode { get; set; }

        [DataMember(Name = "UMCD")]
        public IEnumerable<MemberContextDto> UpdateMemberContextDtos { get; set; }

        [DataMember(Name = "UC")]
        public IEnumerable<FileUploadContext> FileUploadContexts { get; set; }
    }
}
