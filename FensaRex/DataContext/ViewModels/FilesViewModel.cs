/*
 * Holds the electronic documents attached to one activity, which are read from the local database
 * when the view model is built, and exposes the commands that the files page binds to.
 * GetElectronicDocuments wraps each stored document in a DocumentWithStatus and replaces the whole
 * collection in one step, which raises one change notification. It is public, so it can be called
 * again to refresh the list.
 */
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace FensaRex.DataContext.ViewModels
{
    public class FilesViewModel : ViewModelBase
    {
        #region Variables

        private ObservableCollection<DocumentWithStatus> electronicDocuments;

        private object selectedItem;
        #endregion Variables

        #region Constructors
        public FilesViewModel(ActivityModel activity)
        {          
            // Activity has to be set before GetElectronicDocuments runs, because that method reads
            // Activity.Key; a null activity would fail there.
            Activity = activity;
            GetElectronicDocuments();

            CapturePhotoCommand = new TakePhotoCommand();
            AttachFilesCommand = new FileUploadCommand();
            CheckoutFileCommand = new CheckoutFileCommand();
            DownloadFileCommand = new DownloadFileCommand();
            FileTappedCommand = new FileTappedCommand();
            // This is the only command that is given the view model itself.
            DeleteLocalFileCommand = new DeleteLocalFileCommand(this);
        }
        #endregion Constructors

        #region Properties

        public ActivityModel Activity { get; private set; }

        public ObservableCollection<DocumentWithStatus> ElectronicDocuments
        {
            get => electronicDocuments;
            set
            {
                // Assigning the same instance raises no notification.
                if (electronicDocuments != value)
                {
                    electronicDocuments = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                selectedItem = value;
            }
        }
        #endregion Properties

        #region ICommand Properties

        public ICommand AttachFilesCommand { get; private set; }

        public ICommand CapturePhotoCommand { get; private set; }

        public ICommand CheckoutFileCommand { get; private set; }

        public ICommand FileTappedCommand { get; private set; }

        public ICommand DownloadFileCommand { get; private set; }

        public ICommand DeleteLocalFileCommand { get; private set; }
        #endregion ICommand Properties

        /// <summary>
        /// Get electronic documents of the activity stored in the SqLite database.
        /// </summary>
        public void GetElectronicDocuments()
        {
            // The full collection is filled first and then assigned once, so bound views see one
            // replacement rather than one add for each document.
            var documents = new ObservableCollection<DocumentWithStatus>();

            foreach (ElectronicDocument document in GetOfflineDocumentsByActivityId(Activity.Key.IncId, Activity.Key.SqlId))
            {
                var documentWithStatus = new DocumentWithStatus() { Document = document };
                documents.Add(documentWithStatus);
            }

            this.ElectronicDocuments = documents;
        }
        private IEnumerable<ElectronicDocument> GetOfflineDocumentsByActivityId(int activityIncId, int activitySqlId)
        {
            // Both ids are checked against -1 by Guard.ArgumentBigger before the database query
            // runs.
            Guard.ArgumentBigger(-1, activityIncId, "activityIncId");
            Guard.ArgumentBigger(-1, activitySqlId, "activitySqlId");

            return App.Database.GetOfflineDocumentsByActivityId(activityIncId, activitySqlId);
        }
    }
}
