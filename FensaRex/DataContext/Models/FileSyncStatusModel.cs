/*
 * Row for a file upload list that shows the file name and its text status and raises change
 * notifications through ModelBase. IsUploading is derived from the status, so the status setter
 * notifies both properties.
 */
using FensaRex.Helpers;

namespace FensaRex.DataContext.Models
{
    public class FileSyncStatusModel : ModelBase
    {
        /// <summary>
        /// A new item reads as Waiting until a status is assigned.
        /// </summary>
        string fileUploadStatus = Constants.FileUploadStatusText.Waiting;
        string fileName;

        public int Id { get; set; }

        public string FileName 
        { 
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
                NotifyPropertyChanged(nameof(FileName));
            }
        }

        public string FileUploadStatus 
        { 
            get
            {
                return fileUploadStatus;
            }
            set
            {
                fileUploadStatus = value;
                NotifyPropertyChanged(nameof(FileUploadStatus));
                // IsUploading has no setter of its own, so bindings learn of its change only
                // through this extra notification.
                NotifyPropertyChanged(nameof(IsUploading));
            }
        }

        /// <summary>
        /// True only while the status text equals Constants.FileUploadStatusText.Uploading.
        /// </summary>
        public bool IsUploading { get { return fileUploadStatus == Constants.FileUploadStatusText.Uploading; } }

    }
}
