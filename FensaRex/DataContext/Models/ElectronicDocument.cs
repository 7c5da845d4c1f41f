/*
 * Electronic document that serves both as a SQLite row and as a data contract with short member
 * names. It carries the file content, metadata, extranet and check-out flags, and sync and upload
 * state. Two members are kept out of the table, and one of them is also kept out of serialization.
 */
using System;
using System.Runtime.Serialization;
using SQLite;

namespace FensaRex.DataContext.Models
{
    [DataContract()]
    public class ElectronicDocument
    {
        /// <summary>
        /// Serves as the auto-incremented SQLite key and is also serialized, so the local key
        /// travels with the contract.
        /// </summary>
        [DataMember(Name = "Id")]
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [DataMember(Name = "EDIncId")]
        public int ElectronicDocumentIncId { get; set; }
        [DataMember(Name = "EDSqlId")]
        public int ElectronicDocumentSqlId { get; set; }
        [DataMember(Name = "EDN")]
        public string ElectronicDocumentName { get; set; }
        [DataMember(Name = "EDC")]
        public string ElectronicDocumentCode { get; set; }
        [DataMember(Name = "CO")]
        public DateTime CreatedOn { get; set; }
        [DataMember(Name = "MO")]
        public DateTime ModifiedOn { get; set; }
        [DataMember(Name = "CR")]
        public string Creator { get; set; }
        [DataMember(Name = "EX")]
        public string Extension { get; set; }
        [DataMember(Name = "ETN")]
        public string MimeTypeName { get; set; }
        [DataMember(Name = "MTC")]
        public string MimeTypeCode { get; set; }
        [DataMember(Name = "SIE")]
        public bool ShowInExtranet { get; set; }
        [DataMember(Name = "NEU")]
        public bool NotifyExtranetUser { get; set; }
        [DataMember(Name = "IFCO")]
        public bool IsFileCheckOut { get; set; }
        [DataMember(Name = "UFE")]
        public bool UploadedFromExtranet { get; set; }
        [DataMember(Name = "IFS")]
        public bool IsSyncPending { get; set; }
        /// <summary>
        /// Excluded from the SQLite table because the struct is not a column type, but still
        /// serialized as "OK"; a row read back from the database has a default OwnerKey.
        /// </summary>
        [Ignore]
        [DataMember(Name = "OK")]
        public OwnerKey OwnerKey { get; set; }
        [DataMember(Name = "CIC")]
        public string CheckInComments { get; set; }
        [DataMember(Name = "COB")]
        public string CheckOutBy { get; set; }
        [DataMember(Name = "IADU")]
        public bool IsActiveDirectoryUser { get; set; }
        [DataMember(Name = "OC")]
        public string OwnerCode { get; set; }
        /// <summary>
        /// The whole file is held in memory as bytes, stored in the row and serialized with the
        /// document.
        /// </summary>
        [DataMember(Name = "Content")]
        public byte[] Content { get; set; }
        /// <summary>
        /// Stored as a plain integer; its values are not checked here.
        /// </summary>
        [DataMember(Name = "FUS")]
        public int FileUploadStatus { get; set; }

        /// <summary>
        /// Not marked as a DataMember, so under the opt-in DataContract it is never serialized; it
        /// is also not stored, and so lives only in memory.
        /// </summary>
        [Ignore]
        public bool IsChecked { get; set; }
    }
}
