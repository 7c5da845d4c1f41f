/*
 * Opens the files page for a tapped study. It builds a StudyFilesViewModel from the StudyModel
 * parameter and pushes a StudyFilesPage bound to it, unless RenewSessionOnExpired returns true.
 */
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Views;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class StudyTappedCommand : CommandBase
    {
        public override async void Execute(object parameter)
        {
            
            // isExecuting is held true across both awaits and cleared only after navigation, or
            // after the session check when it returns true.
            isExecuting = true;
            var studyModel = (StudyModel)parameter;

            // If page is renewed, do not execute -> as popup will be launched as parallel tasks
            if (!await App.RenewSessionOnExpired())
            {
                var pageViewModel = new StudyFilesViewModel(studyModel);
                var studyFilesPage = new StudyFilesPage() { BindingContext = pageViewModel };
                await Application.Current.MainPage.Navigation.PushAsync(studyFilesPage);
            }

            isExecuting = false;
        }
    }
}
