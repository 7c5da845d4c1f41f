using FensaRex.Commands;
using FensaRex.DataContext.Models.DeviationModels;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    /// <summary>
    /// Lists deviations that failed to sync so the user can delete them, then proceed or cancel.
    /// </summary>
    public class ErrorDeviationsViewModel : DeviationsBaseViewModel
    {
        /// <summary>
        /// This task will be completed when this page is closed.
        /// </summary>
        public Task<bool> PageClosedTask { get { return this.pageClosedTaskCompletionSource.Task; } }
        private TaskCompletionSource<bool> pageClosedTaskCompletionSource { get; set; }
        private bool isClosing;
        public ICommand ProceedCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }

        /// <summary>
        /// Returns a snapshot of the checked deviations, or null when no list is loaded.
        /// </summary>
        public IEnumerable<Deviation> DeviationsToDelete
        {
            get
            {
                if (this.Deviations == null)
                    return null;

                return this.Deviations.Where(x => x.IsChecked).ToList();
            }
        }

        public ErrorDeviationsViewModel(IEnumerable<Deviation> faultedDeviations)
        {
            this.Deviations = new ObservableCollection<Deviation>(faultedDeviations);
            ProceedCommand = new CustomCommand(Proceed_Execute);
            CancelCommand = new CustomCommand(Cancel_Execute);
            DeleteCommand = new DeleteDeviationCommand();
            this.pageClosedTaskCompletionSource = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Event handler for the <see cref="Views.ErrorDeviationsPage"/>'s Cancel Command.
        /// </summary>
        /// <param name="obj">
        /// Parameter not used.
        /// </param>
        private async void Cancel_Execute(object obj)
        {
            await CloseTask(false);
        }

        /// <summary>
        /// Event handler for the <see cref="Views.ErrorDeviationsPage"/>'s Proceed button.
        /// </summary>
        /// <param name="obj">
        /// Parameter not used.
        /// </param>
        private async void Proceed_Execute(object obj)
        {
            await CloseTask(true);
        }

        /// <summary>
        /// The page is popped before the result is set, so awaiting callers resume only after
        /// navigation ends; a second close (a double tap) is ignored, so one page is popped and
        /// one result set.
        /// </summary>
        private async Task CloseTask(bool result)
        {
            if (isClosing)
                return;
            isClosing = true;
            await Application.Current.MainPage.Navigation.PopAsync();

            this.pageClosedTaskCompletionSource.SetResult(result);
        }
        public override async Task LoadDeviationsAsync()
        {
            await Task.Run(() =>
            {
                // Runs on a worker thread; passing true asks the database for the pending
                // deviations the error list shows.
                var deviations = App.Database.GetPendingDeviationsToSync(true);

                this.Deviations = new ObservableCollection<Deviation>(deviations);
            });
        }
    }
}
