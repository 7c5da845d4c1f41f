/*
 * Handles a tap on a study file. It asks the user to confirm a download, and on Yes passes the
 * same StudyFilesViewModel to a newly created DownloadStudyFileCommand, which it executes at once.
 */
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class StudyFileTappedCommand : CommandBase
    {
        internal class Messages
        {
            public const string DownloadMessage = "Do you want to download this file?";
        }

        public override async void Execute(object parameter)
        {
            
            var studyFilesViewModel = (StudyFilesViewModel)parameter;
            // A null view model or no selected item ends the command before any prompt is shown.
            if (studyFilesViewModel == null || studyFilesViewModel.SelectedItem == null)
                return;

            var studyElectronicDocument = (StudyElectronicDocument)studyFilesViewModel.SelectedItem;
            var confirmDownload=await   Application.Current.MainPage.DisplayAlert(string.Empty, Messages.DownloadMessage, "Yes", "No");

            if(confirmDownload)
            {
                new DownloadStudyFileCommand().Execute(studyFilesViewModel);
            }
            
        }
    }
}
