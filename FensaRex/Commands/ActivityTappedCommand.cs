using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Views;
using Xamarin.Forms;

namespace FensaRex.Commands
{
	/// <summary>
	/// Class that contains the invocation of activity click/tap
	/// </summary>
	public class ActivityTappedCommand : CommandBase
	{
		TrialViewModel trialViewModel;
		public ActivityTappedCommand() : base() { }

		/// <summary>
		/// Ctor for activity view
		/// </summary>
		/// <param name="trialViewModel"></param>
		public ActivityTappedCommand(TrialViewModel trialViewModel) : base()
		{
			this.trialViewModel = trialViewModel;
		}

		/// <summary>
		/// Method to invoke activity click/tap
		/// </summary>
		/// <param name="parameter"></param>
		public override async void Execute(object parameter)
		{
			// Only a trial view with unsaved changes asks to save; declining the prompt or a
			// failed save cancels opening the activity.
			if (this.trialViewModel != null && this.trialViewModel.HasUnsavedChanges())
			{
				if (await App.GetConfirmation(BackCommand.Messages.UnsavedChangesMessage))
				{
					bool isSaveSuccess = false;
					await System.Threading.Tasks.Task.Run(async () =>
					{
						// Stopped checking for Stop clock as checkout activity does not have the stop clock button for all cases.
						this.trialViewModel.CanCheckForStopClockRunning = false;
						isSaveSuccess = this.trialViewModel.ExecuteSave();
						this.trialViewModel.CanCheckForStopClockRunning = true;
					});

					if (!isSaveSuccess)
						return;
				}
				else return;
			}

			isExecuting = true;

			var activityModel = (ActivityModel)parameter;			
			// The detail page opens only when the session does not have to be renewed; isExecuting
			// is cleared either way.
			if (!await App.RenewSessionOnExpired())
			{
				var viewModel = new ActivityViewModel(activityModel);
				ActivityDetailPage page = new ActivityDetailPage() { BindingContext = viewModel };
				await Application.Current.MainPage.Navigation.PushAsync(page);
			}
			isExecuting = false;
		}
	}
}
