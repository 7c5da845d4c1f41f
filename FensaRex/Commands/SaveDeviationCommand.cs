/*
 * Validates a deviation, saves it to the local database behind the busy indicator and then pops
 * the page. A validation message is shown on the view model and stops the save. The page is popped
 * after the save even when there were no changes.
 */
using System;
using System.Threading.Tasks;
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using Xamarin.Forms;
using System.Collections.Generic;

namespace FensaRex.Commands
{
    public class SaveDeviationCommand : CommandBase
    {
        public override async void Execute(object parameter)
        {
            if (await App.RenewSessionOnExpired())
            {
                return;
            }

            DeviationViewModel deviationViewModel = (DeviationViewModel) parameter;

            // A null or empty string from IsValidDeviation means the deviation is valid, and the
            // message is cleared before saving.
            var validationErrorString = CommonHelper.IsValidDeviation(deviationViewModel.Deviation);
            if (!String.IsNullOrEmpty(validationErrorString))
            {
                deviationViewModel.ErrorMessage = validationErrorString;
                return;
            }
            deviationViewModel.ErrorMessage = String.Empty;

            await App.ShowBusyIndicator();
            await SaveDeviationTask(deviationViewModel);
            App.HideBusyIndicator();
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.Navigation.PopAsync();
            });
        }

        public async Task SaveDeviationTask(DeviationViewModel deviationViewModel)
        {
            await Task.Run(async () =>
            {
                Deviation deviationToSave = deviationViewModel.Deviation;
                if (deviationViewModel.HasUnsavedChanges())
                {
                    // An Id above zero means a stored row, which is updated. Zero or less inserts
                    // the deviation as a one-item list.
                    if (deviationToSave.Id > 0)
                    {
                        App.Database.UpdateDeviationFields(deviationToSave);
                    }
                    else
                    {
                        IEnumerable<Deviation> deviations = new List<Deviation> {deviationToSave};
                        App.Database.InsertDataIntoTable(deviations);
                    }
                    // The view model's collection is reloaded only after a write.
                    await deviationViewModel.RefreshDeviationsCollection();
                }
            });
        }
    }
}
