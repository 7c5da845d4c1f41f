/*
 * Holds the state of a sync screen: the files waiting to upload, loaded once from DataProvider on
 * construction, plus three log sequences for general, deviation and timesheet syncs. Callers drive
 * per-file progress by passing a file id and an upload status, which becomes display text on the
 * matching file model. Files are removed by id once deleted. Each list property raises a change
 * notification only when it gets a different reference.
 */
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace FensaRex.DataContext.ViewModels
{
    public class SyncViewModel : ViewModelBase
    {
        string syncMessage;
        IEnumerable<Log> deviationSyncLogs;
        IEnumerable<Log> timesheetSyncLogs;
        IEnumerable<Log> syncLogs;
        ObservableCollection<FileSyncStatusModel> syncFiles;

        public SyncViewModel()
        {
            // Files are loaded only here; later changes come through the id-based methods below or
            // by assigning a new collection.
            SyncFiles = DataProvider.GetFileToSyncOffline();
        }

        public IEnumerable<Log> SyncLogs
        {
            get { return syncLogs; }
            set
            {
                // The comparison is by reference, so changing the current sequence in place and
                // assigning it again raises no notification.
                if (syncLogs != value)
                {
                    syncLogs = value;
                    NotifyPropertyChanged(nameof(SyncLogs));
                }
            }
        }

        public ObservableCollection<FileSyncStatusModel> SyncFiles
        {
            get { return syncFiles; }
            set
            {
                if (syncFiles != value)
                {
                    syncFiles = value;
                    NotifyPropertyChanged(nameof(SyncFiles));
                }
            }
        }

        public IEnumerable<Log> DeviationSyncLogs
        {
            get { return deviationSyncLogs; }
            set
            {
                if (deviationSyncLogs != value)
                {
                    deviationSyncLogs = value;
                    NotifyPropertyChanged(nameof(DeviationSyncLogs));
                }
            }
        }

        public IEnumerable<Log> TimesheetSyncLogs
        {
            get { return timesheetSyncLogs; }
            set
            {
                if (timesheetSyncLogs != value)
                {
                    timesheetSyncLogs = value;
                    NotifyPropertyChanged(nameof(TimesheetSyncLogs));
                }
            }
        }

        /// <summary>
        /// Maps each known status to its display text, and any other enum value leaves the file
        /// unchanged. Example: file 7 with Uploaded gets Constants.FileUploadStatusText.Uploaded as
        /// its text.
        /// </summary>
        public void SetCurrentFileStatus(int fileId, FileUploadStatus status)
        {
            switch (status)
            {
                case FileUploadStatus.Uploading:
                    SetFileUploadStatus(fileId, Constants.FileUploadStatusText.Uploading);
                    break;
                case FileUploadStatus.Uploaded:
                    SetFileUploadStatus(fileId, Constants.FileUploadStatusText.Uploaded);
                    break;
                case FileUploadStatus.Failed:
                    SetFileUploadStatus(fileId, Constants.FileUploadStatusText.Failed);
                    break;
            }
        }

        public void RemoveDeletedFileFromUi(int fileId)
        {
            var fileIds = SyncFiles.Select(x => x.Id).ToList();
            // An id not in the list is ignored, and when several files share an id, only the first
            // is removed.
            if (fileIds.Contains(fileId))
            {
                SyncFiles.Remove(SyncFiles.First(x => x.Id == fileId));
            }
        }

        void SetFileUploadStatus(int fileId, string status)
        {
            // Only the first file with this id is updated, and an unknown id changes nothing.
            var file = SyncFiles.FirstOrDefault(x => x.Id == fileId);

            if (file != null)
            {
                file.FileUploadStatus = status;
            }
        }
    }
}
