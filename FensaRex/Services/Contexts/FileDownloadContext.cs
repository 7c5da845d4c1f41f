/*
 * Data contract describing a stored electronic document for download. It holds the document's
 * name, code, creator, extension and MIME type name and code, two integer ids, modification time,
 * and check-out flag and user.
 */
using System;
using System.Runtime.Serialization;

namespace FensaRex.Services.Contexts
{
    [DataContract]
    public class FileDownloadContext
    {
        [DataMember(Name = "EDN")]
        public string ElectronicDocumentName { get; set; }

        [DataMember(Name = "EDC")]
        public string ElectronicDocumentCode { get; set; }

        [DataMember(Name = "IFCO")]
        public bool IsFileCheckOut { get; set; }


        [DataMember(Name = "CR")]
        public string Creator { get; set; }

        [DataMember(Name = "EX")]
        public string Extension { get; set; }

        [DataMember(Name = "MTN")]
        public string MimeTypeName { get; set; }

        [DataMember(Name = "MTC")]
        public string MimeTypeCode { get; set; }

        /// <summary>
        /// Both integer ids fall back to 0 when a payload leaves them out.
        /// </summary>
        [DataMember(Name = "EDIncId")]
        public int ElectronicDocumentIncId { get; set; }

        [DataMember(Name = "EDSqlId")]
        public int ElectronicDocumentSqlId { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so a missing value leaves DateTime.MinValue rather than null.
        /// </summary>
        [DataMember(Name = "MO")]
        public DateTime ModifiedOn { get; set; }

        [DataMember(Name = "COB")]
        public string CheckOutBy { get; set; }
    }
}
