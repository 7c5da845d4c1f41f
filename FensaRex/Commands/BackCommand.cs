/*
 * Goes back one page, first offering to save a view model's unsaved changes. A running activity
 * stop clock blocks leaving a trial screen with an alert. Otherwise saving and confirmation run on
 * a background task, and navigation is handed back to the main thread. There it pops the top modal
 * page if one exists, else the top pushed page. isExecuting is cleared on each exit after it is
 * set.
 */
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FensaRex.Commands
{
	/// <summary>
	/// Class that contains the invocation of Back
	/// </summary>
	public class BackCommand : CommandBase
	{
		/// <summary>
		/// Overridden method of ICommand to invoke command
		/// </summary>
		/// <param name="parameter"></param>
		public override async void Execute(object parameter)
		{
			// Only a TrialViewModel parameter is blocked while the clock runs; other screens can
			// still go back.
			if (App.IsActivityTimeStopClockRunning)
			{
				if (parameter is TrialViewModel)
				{
					await App.ShowAlert(Constants.ErrorMessages.StopWatchRunning);
					return;
				}
			}

			this.isExecuting = true;
			await Task.Run(async () =>
			{
				if (parameter != null)
				{
					if (parameter is ViewModelBase)
					{
						var viewModel = (ViewModelBase)parameter;
						if (viewModel.HasUnsavedChanges())
						{
							// Declining the prompt or a failed save leaves the user on the current
							// page with nothing popped.
							if (await App.GetConfirmation(Messages.UnsavedChangesMessage))
							{
								if (!viewModel.ExecuteSave())
								{
									isExecuting = false;
									return;
								}
							}
							else
							{
								isExecuting = false;
								return;
							}
						}
					}
				}

				// Navigation must run on the main thread, so it is posted there from the
				// background task.
				Device.BeginInvokeOnMainThread(async () =>
				{
					var navService = Application.Current.MainPage.Navigation;
					// Modal pages are closed before pushed pages, so a modal over the stack is
					// dismissed first.
					if (navService.ModalStack.Count > 0)
					{
						await navService.PopModalAsync();
					}
					else
					{
						await navService.PopAsync();
					}
					isExecuting = false;
				});
			});
		}

		internal static class Messages
		{
			public const string UnsavedChangesMessage = "You have unsaved changes, do you want to save and continue?";
		}
	}

}
