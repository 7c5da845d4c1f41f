/*
 * Base for commands that leave a trial page. Execute first resolves unsaved changes, offering a
 * save, and calls the subclass's Navigate only when that succeeds or nothing needs saving.
 * isExecuting is raised for the whole check.
 */
using FensaRex.DataContext.ViewModels;
using System.Threading.Tasks;

namespace FensaRex.Commands
{
    public abstract class TrialPageNavigationCommand : CommandBase
    {
        /// <summary>
        /// Public and keeps the outcome of the most recent check after Execute finishes.
        /// </summary>
        public bool canProceed = true;
        public override async void Execute(object parameter)
        {
            isExecuting = true;
            canProceed = await CheckForUnSavedChanges(parameter);
            if (canProceed)
            {
                Navigate(parameter);
            }
            isExecuting = false;
        }

        private async Task<bool> CheckForUnSavedChanges(object parameter)
        {
            // A parameter that is not a TrialViewModel, or one without unsaved changes, lets
            // navigation go ahead.
            var trialViewModel = parameter as TrialViewModel;
            if (trialViewModel != null && trialViewModel.HasUnsavedChanges())
            {
                if (await App.GetConfirmation(Messages.UnsavedChangesMessage))
                {
                    // The stop-clock check is turned off while saving and turned back on
                    // afterwards.
                    trialViewModel.CanCheckForStopClockRunning = false;
                    // The && short-circuits, so ExecuteSave runs only when
                    // CanSaveTrialDetailTimesheet returns true.
                    var saveResult = (await trialViewModel.CanSaveTrialDetailTimesheet() && trialViewModel.ExecuteSave());
                    trialViewModel.CanCheckForStopClockRunning = true;
                    if (!saveResult)
                    {
                        return false;
                    }
                }
                else
                {
                    // Declining the prompt keeps the user on the page and leaves the changes
                    // unsaved.
                    return false;
                }
            }
            return true;
        }

        public abstract void Navigate(object parameter);


        #region Messages
        /// <summary>
        /// Hides the namespace-level Messages inside this class. The text is the same.
        /// </summary>
        internal static class Messages
        {
            public const string UnsavedChangesMessage = "You have unsaved changes, do you want to save and continue?";
        }
        #endregion
    }
}
