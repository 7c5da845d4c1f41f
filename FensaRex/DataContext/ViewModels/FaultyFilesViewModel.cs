/*
 * Lists files still pending sync on a page that a caller awaits through PageClosedTask, lets the
 * user delete the checked ones, and closes with a true or false result. Proceed and Cancel both go
 * through CloseTask, which pops the page and then completes the task source. Deleting removes the
 * checked documents from the local database, tells the shared SyncViewModel to drop each one from
 * its own list, and then rebuilds this list from the database.
 */
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using System.Windows.Input;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    public class FaultyFilesViewModel : ViewModelBase
    {
        /// <summary>
        /// The caller's sync view model; each deleted file id is passed on to it so its list no
        /// longer shows that file.
        /// </summary>
        private SyncViewModel syncViewModel;
        private ObservableCollection<DocumentWithStatus> electronicDocuments;
        /// <summary>
        /// This task will be completed when this page is closed.
        /// </summary>
        public Task<bool> PageClosedTask { get { return this.pageClosedTaskCompletionSource.Task; } }
        /// <summary>
        /// Created once in the constructor and completed only by CloseTask, so PageClosedTask stays
        /// pending until the page is closed through a command.
        /// </summary>
        private TaskCompletionSource<bool> pageClosedTaskCompletionSource { get; set; }
        /// <summary>
        /// Set on the first close so later Proceed or Cancel taps return early; a second SetResult
        /// on the same source would throw.
        /// </summary>
        private bool isClosing;
        public ICommand ProceedCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }

        public ObservableCollection<DocumentWithStatus> ElectronicDocuments
        {
            get => electronicDocuments;
            set
            {
                // Assigning the same instance raises no change notification.
                if (value != electronicDocuments)
                {
                    electronicDocuments = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public FaultyFilesViewModel(IEnumerable<DocumentWithStatus> faultedFiles, SyncViewModel syncViewModel)
        {
            this.syncViewModel = syncViewModel;
            this.ElectronicDocuments = new ObservableCollection<DocumentWithStatus>(faultedFiles);
            ProceedCommand = new CustomCommand(Proceed_Execute);
            CancelCommand = new CustomCommand(Cancel_Execute);
            DeleteCommand = new Command(DeleteFaultyFiles);
            this.pageClosedTaskCompletionSource = new TaskCompletionSource<bool>();
        }

        private async void DeleteFaultyFiles()
        {
            // Only the inner Document of each wrapper is kept, and then only those whose IsChecked
            // is set.
            var filesToDelete = this.ElectronicDocuments.Select(x => x.Document).ToList();
            filesToDelete = filesToDelete.Where(x => x.IsChecked).ToList();

            // With nothing checked, the user is asked to select files and no confirmation is
            // shown.
            if (!filesToDelete.Any())
            {
                ErrorMessageDialog.ShowMessage(Message.SelectFilesToDelete, null);
                return;
            }

            var isConfirmed = await App.GetConfirmation(Message.DeletionConfirmation);
            if (!isConfirmed)
                return;

            // The delete, the removals from the sync list and the reload run only when
            // RenewSessionOnExpired returns false.
            var result = await App.RenewSessionOnExpired();
            if (!result)
            {
                App.Database.DeleteFiles(filesToDelete);

                // Each deleted id is removed from the sync view's list before this list is
                // rebuilt, so both lists drop the same files.
                foreach (var item in filesToDelete)
                {
                    this.syncViewModel.RemoveDeletedFileFromUi(item.Id);
                }

                await LoadUnSyncedFilesAsync();
            }
        }

        public async Task LoadUnSyncedFilesAsync()
        {
            // Runs on a thread-pool thread and wraps every document from GetFilesPendingToSync in
            // a new DocumentWithStatus, so the rebuilt list holds no earlier wrappers.
            await Task.Run(() =>
            {
                var documents = new ObservableCollection<DocumentWithStatus>();
                foreach (ElectronicDocument document in App.Database.GetFilesPendingToSync())
                {
                    var documentWithStatus = new DocumentWithStatus() { Document = document };
                    documents.Add(documentWithStatus);
                }
                this.ElectronicDocuments = documents;
                this.ElectronicDocuments = new ObservableCollection<DocumentWithStatus>(documents);
            });
        }
        
        /// <summary>
        /// Event handler for the <see cref="Views.FaultyFilesPage"/>'s Cancel Command.
        /// </summary>
        /// <param name="obj">
        /// Parameter not used.
        /// </param>
        private async void Cancel_Execute(object obj)
        {
            await CloseTask(false);
        }

        /// <summary>
        /// Event handler for the <see cref="Views.FaultyFilesPage"/>'s Proceed button.
        /// </summary>
        /// <param name="obj">
        /// Parameter not used.
        /// </param>
        private async void Proceed_Execute(object obj)
        {
            await CloseTask(true);
        }

        /// <summary>
        /// The page is popped before the result is set; a second close (a double tap) is ignored,
        /// so one page is popped and one result set.
        /// </summary>
        private async Task CloseTask(bool result)
        {
            if (isClosing)
                return;
            isClosing = true;
            await Application.Current.MainPage.Navigation.PopAsync();

            this.pageClosedTaskCompletionSource.SetResult(result);
        }
        /// <summary>
        /// Texts shown by DeleteFaultyFiles for the empty-selection message and the delete
        /// confirmation.
        /// </summary>
        internal static class Message
        {
            public const string DeletionConfirmation = "Are you sure you want to delete selected files permanently?";
            public const string SelectFilesToDelete = "Please select files for deleting.";
        }
    }
}
