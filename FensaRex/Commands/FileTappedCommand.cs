/*
 * Handles a tap on a file by asking the user what to do and then handing the FilesViewModel to
 * DownloadFileCommand or CheckoutFileCommand. A file that is already checked out, to anyone, can
 * only be downloaded. A file that is not checked out offers both check-out and download.
 */
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class FileTappedCommand : CommandBase
    {
        public override async void Execute(object parameter)
        {
            var filesViewModel = (FilesViewModel)parameter;
            // A null parameter stops here. A parameter of another type would already have thrown
            // at the cast.
            if (filesViewModel == null)
                return;
            // SelectedItem must be a DocumentWithStatus. Its CheckOutBy names whoever holds the
            // file.
            var checkOutUser = ((DataContext.Models.DocumentWithStatus)filesViewModel.SelectedItem).Document.CheckOutBy;
            if (!string.IsNullOrEmpty(checkOutUser))
            {
                var user = CommonHelper.UserDetails;
                bool confirmDownload;
                // The current user matches when CheckOutBy contains their email, their user name,
                // or both their first and last name, each compared ignoring case as substrings.
                if (checkOutUser.Contains_InvariantCultureIgnoreCase(user.Email) || checkOutUser.Contains_InvariantCultureIgnoreCase(user.UserName) || (checkOutUser.Contains_InvariantCultureIgnoreCase(user.LastName) && checkOutUser.Contains_InvariantCultureIgnoreCase(user.FirstName)))
                {
                    confirmDownload = await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.CheckedOutToCurrentUser, FileActions.Download, "Cancel");
                }
                else
                {
                    // When someone else holds the file, the download is offered as read-only, and
                    // the message names the holder.
                    confirmDownload = await Application.Current.MainPage.DisplayAlert(string.Empty, string.Format(Messages.OnlyDownloadMessage, checkOutUser),
                        "Download as Read Only", "Cancel");
                }
                if (confirmDownload)
                {
                    var downloadFileCommand = new DownloadFileCommand();
                    downloadFileCommand.Execute(filesViewModel);
                }
                return;
            }

            // A dismissed sheet returns null, and Cancel returns text that contains neither
            // action, so both cases do nothing.
            var selectedAction = await App.Current.MainPage.DisplayActionSheet(string.Empty, "Cancel", string.Empty, FileActions.Checkout,
                FileActions.Download);
            if (selectedAction != null)
            {
                if (selectedAction.Contains(FileActions.Checkout))
                {
                    var checkOutFileCommand = new CheckoutFileCommand();
                    checkOutFileCommand.Execute(filesViewModel);
                }
                else if (selectedAction.Contains(FileActions.Download))
                {
                    var downloadFileCommand = new DownloadFileCommand();
                    downloadFileCommand.Execute(filesViewModel);
                }
            }
        }
        internal class FileActions
        {
            public const string Checkout = "Check out";
            public const string Download = "Download";
        }
        internal class Messages
        {
            public const string OnlyDownloadMessage = "File is already checked out to {0}. You're not allowed to modify it";
            public const string CheckedOutToCurrentUser = "File is already checked out to you. Would you like to download";
        }
    }
}
