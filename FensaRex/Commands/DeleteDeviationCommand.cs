/*
 * Deletes the deviations picked in an ErrorDeviationsViewModel. It stops when session renewal
 * returns true. With a non-empty selection it asks for confirmation, deletes the rows from the
 * database and then removes the same objects from the shown list. An empty or null selection only
 * shows a prompt to select some.
 */
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using System.Linq;

namespace FensaRex.Commands
{
    /// <summary>
    /// Class that contains the invocation of Delete deviations
    /// </summary>
    public class DeleteDeviationCommand : CommandBase
    {
        /// <summary>
        /// Overridden method of ICommand to invoke command
        /// </summary>
        /// <param name="parameter"></param>
        public override async void Execute(object parameter)
        {
            var errorDeviationsViewModel = parameter as ErrorDeviationsViewModel;
            // Any other parameter type is ignored.
            if (errorDeviationsViewModel == null) return;

            if (await App.RenewSessionOnExpired()) return;

            if (errorDeviationsViewModel.DeviationsToDelete != null && errorDeviationsViewModel.DeviationsToDelete.Any())
            {
                if (!await App.GetConfirmation("Confirmation", Message.DeletionConfirmation)) return;
                // The database goes first; the visible list is updated only after that call
                // returns.
                App.Database.DeleteDeviations(errorDeviationsViewModel.DeviationsToDelete);

                foreach(Deviation deviation in errorDeviationsViewModel.DeviationsToDelete)
                {
                    // Remove uses the same Deviation instances as the selection, so matching
                    // follows the list's equality rules.
                    errorDeviationsViewModel.Deviations.Remove(deviation);
                }
            }
            else
            {
                // Shown when DeviationsToDelete is null or empty.
                ErrorMessageDialog.ShowMessage(Message.SelectDeviationToDelete, null);
            }
        }
        internal static class Message
        {
            public const string DeletionConfirmation = "Are you sure you want to delete selected deviations permanently?";
            public const string SelectDeviationToDelete = "Please select deviations for deleting.";
        }
    }
}
