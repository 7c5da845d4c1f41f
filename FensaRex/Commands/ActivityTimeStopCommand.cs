using FensaRex.DataContext.ViewModels;

namespace FensaRex.Commands
{
	/// <summary>
	/// Class that contains activity time stop command
	/// </summary>
	internal class ActivityTimeStopCommand : CommandBase
	{
		private TrialViewModel trialViewModel;

		/// <summary>
		/// public constructor
		/// </summary>
		/// <param name="trialViewModel"></param>
		public ActivityTimeStopCommand(TrialViewModel trialViewModel)
		{
			this.trialViewModel = trialViewModel;
		}

		/// <summary>
		/// Method to execute activity time stop command
		/// </summary>
		/// <param name="parameter"></param>
		public override void Execute(object parameter)
		{
			// Stopping is ignored when no stop clock is running.
			if (trialViewModel == null || !trialViewModel.IsStopClockRunning)
				return;

			trialViewModel.StopActivityTimer();			
		}
	}
}
