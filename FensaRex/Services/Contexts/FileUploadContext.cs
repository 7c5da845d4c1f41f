/*
 * Data contract for a file to upload. It names the object the file attaches to by type, id and
 * code, and carries the file bytes with name, description, extension and MIME type, the author and
 * check-in comments. All values are set through the single constructor. Most properties have
 * private setters, so afterwards only FileName, Id and the three boolean flags can change.
 */
using System;
using System.Runtime.Serialization;

namespace FensaRex.Services.Contexts
{
    [DataContract]
    public class FileUploadContext
    {
        /// <summary>
        /// Id has no DataMember attribute, so a data contract serializer leaves it out of the
        /// payload.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Copies every argument to its property without checks, so null or empty values pass
        /// through as given. The fileContents array is stored by reference, so later changes to the
        /// caller's array appear in the payload.
        /// </summary>
        public FileUploadContext(string dataSourceObjectType, Guid dataSourceId, string dataSourceObjectCode, string author, bool isActiveDirectoryUser,
                                string extension, string fileDescription, string fileName, byte[] fileContents, string mimeTypeName, bool isFileCheckOut, bool showInExtranet, string checkInComments, int id)
        {
            
            DataSourceObjectType = dataSourceObjectType;
            DataSourceId = dataSourceId;
            DataSourceObjectCode = dataSourceObjectCode;
            MimeTypeName = mimeTypeName;
            FileContents = fileContents;
            FileName = fileName;
            FileDescription = fileDescription;
            Extension = extension;
            Author = author;
            IsActiveDirectoryUser = isActiveDirectoryUser;
            CheckInComments = checkInComments;
            IsFileCheckOut = isFileCheckOut;
            ShowInExtranet = showInExtranet;
            Id = id;
        }

        [DataMember(Name = "DSOC")]
        public string DataSourceObjectCode { get; private set; }

        [DataMember(Name = "DSOT")]
        public string DataSourceObjectType { get; private set; }

        [DataMember(Name = "DSI")]
        public Guid DataSourceId { get; private set; }

        [DataMember(Name = "FC")]
        public byte[] FileContents { get; private set; }

        [DataMember(Name = "FN")]
        public string FileName { get; set; }

        [DataMember(Name = "FD")]
        public string FileDescription { get; private set; }

        [DataMember(Name = "MTN")]
        public string MimeTypeName { get; private set; }

        [DataMember(Name = "EX")]
        public string Extension { get; private set; }

        [DataMember(Name = "AU")]
        public string Author { get; private set; }

        [DataMember(Name = "IADU")]
        public bool IsActiveDirectoryUser { get; set; }

        [DataMember(Name = "SIE")]
        public bool ShowInExtranet { get; set; }

        [DataMember(Name = "IFCO")]
        public bool IsFileCheckOut { get; set; }

        [DataMember(Name = "CIC")]
        public string CheckInComments { get; private set; }
    }
}
