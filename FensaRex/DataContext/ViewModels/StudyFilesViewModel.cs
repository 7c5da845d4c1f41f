/*
 * Lists a study's electronic documents from the local offline store. The constructor keeps the
 * StudyModel and builds an empty collection, then fills it once using the model's StudyCode. The
 * list is not reloaded afterwards.
 */
using FensaRex.DataContext.Models;
using System.Collections.ObjectModel;

namespace FensaRex.DataContext.ViewModels
{
    public class StudyFilesViewModel : ViewModelBase
    {
        private ObservableCollection<StudyElectronicDocument> studyElectronicDocuments;

        public StudyFilesViewModel(StudyModel studyModel)
        {
            this.StudyModel = studyModel;

            StudyElectronicDocuments = new ObservableCollection<StudyElectronicDocument>();

            GetStudyElectronicDocuments();
        }

        public StudyModel StudyModel { get; private set; }

        public ObservableCollection<StudyElectronicDocument> StudyElectronicDocuments
        {
            get
            {
                return studyElectronicDocuments;
            }
            set
            {
                // Raises the change notification only when a different collection instance is
                // assigned.
                if (value != studyElectronicDocuments)
                {
                    studyElectronicDocuments = value;
                    NotifyPropertyChanged("StudyElectronicDocuments");
                }
            }
        }

        public object SelectedItem
        { get; set; }


        #region Private Methods

        /// <summary>
        /// Appends to the existing collection, so observers are notified once per added document
        /// rather than once for a new collection.
        /// </summary>
        private void GetStudyElectronicDocuments()
        {
            var electronicTrialMasterFiles = App.Database.GetOfflineStudyDocumentsByStudyCode(StudyModel.StudyCode);

            foreach (var item in electronicTrialMasterFiles)
            {
                StudyElectronicDocuments.Add(item);
            }
        }

        #endregion
    }
}
