using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;

namespace FensaRex.Commands
{
    /// <summary>
    /// Class that contains the invocation of Delete file
    /// </summary>
    internal class DeleteLocalFileCommand : CommandBase
    {
        private readonly FilesViewModel filesViewModel;
        /// <summary>
        /// public constructor
        /// </summary>
        public DeleteLocalFileCommand(FilesViewModel filesViewModel)
        {
            this.filesViewModel = filesViewModel;
        }

        /// <summary>
        /// Overridden method of ICommand to invoke command
        /// </summary>
        /// <param name="parameter"></param>
        public override async void Execute(object parameter)
        {
            // A direct cast; a parameter of any other type throws instead of returning.
            var document = (ElectronicDocument)parameter;
            if (document == null)
                return;

            // Confirmation comes before the busy flag, so cancelling leaves isExecuting untouched.
            if (!await App.GetConfirmation("Do you want to delete the file?"))
                return;

            this.isExecuting = true;

            // The local file is deleted only when no session renewal was needed.
            if (!await App.RenewSessionOnExpired())
            {
                App.Database.DeleteFile(document);
                filesViewModel.GetElectronicDocuments();                
            }
            this.isExecuting = false;
        }
    }
}
