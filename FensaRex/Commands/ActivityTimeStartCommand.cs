using FensaRex.DataContext.ViewModels;

namespace FensaRex.Commands
{
    /// <summary>
    /// Class that contains activity time start command
    /// </summary>
    internal class ActivityTimeStartCommand : CommandBase
    {
        private TrialViewModel trialViewModel;

        /// <summary>
        /// public constructor
        /// </summary>
        /// <param name="trialViewModel"></param>
        public ActivityTimeStartCommand(TrialViewModel trialViewModel)
        {
            this.trialViewModel = trialViewModel;
        }

        /// <summary>
        /// Method to execute activity time start command
        /// </summary>
        /// <param name="parameter"></param>
        public override void Execute(object parameter)
        {
            // Starting is ignored while the stop clock already runs, so a second tap cannot
            // restart the timer.
            if (trialViewModel == null || trialViewModel.IsStopClockRunning)
                return;

            trialViewModel.StartActivityTimer();
        }
    }
}
