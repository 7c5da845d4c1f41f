/*
 * View model for a popup that collects upload comments, plot and treatment numbers and an extranet
 * flag. A caller awaits PageClosedTask, which completes after the popup is popped: true for OK and
 * false for Cancel. Both commands go through CloseTask, where one flag lets only the first tap
 * close the popup and set a result, so an instance closes only once. The text fields start as
 * empty strings and the extranet flag starts as true.
 */
using Rg.Plugins.Popup.Services;
using FensaRex.Commands;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FensaRex.DataContext.ViewModels
{
    public class UploadCommentsViewModel : ViewModelBase
    {
        /// <summary>
        /// The extranet flag starts on, so leaving it untouched still shows the upload in the
        /// extranet.
        /// </summary>
        private bool showInExtranet = true;
        private string comments = string.Empty;
        private string plotNo = string.Empty;
        private string trtNo = string.Empty;
        /// <summary>
        /// Never reset, so once set, later OK or Cancel taps on this instance do nothing.
        /// </summary>
        private bool isClosing;
        public UploadCommentsViewModel()
        {
            OkCommand = new CustomCommand(Ok_Execute);
            CancelCommand = new CustomCommand(Cancel_Execute);
            // Created once per instance; PageClosedTask reads from it, so assigning a new source
            // changes the task callers see.
            PageClosedTaskCompletionSource = new TaskCompletionSource<bool>();
        }
        public Task<bool> PageClosedTask
        {
            get
            {
                return PageClosedTaskCompletionSource.Task;
            }
        }

        public TaskCompletionSource<bool> PageClosedTaskCompletionSource { get; set; }

        public bool ShowInExtranet
        {
            get
            {
                return showInExtranet;
            }
            set
            {
                if(showInExtranet != value)
                {
                    showInExtranet = value;
                    NotifyPropertyChanged(nameof(ShowInExtranet));
                }                
            }
        }

        public string Comments
        {
            get
            {
                return comments;
            }
            set
            {
                if(comments != value)
                {
                    comments = value;
                    NotifyPropertyChanged(nameof(Comments));
                }
                
            }
        }

        public string PlotNo
        {
            get
            {
                return plotNo;
            }
            set
            {
                if(plotNo != value)
                {
                    plotNo = value;
                    NotifyPropertyChanged(nameof(PlotNo));
                }
            }
        }

        public string TrtNo
        {
            get
            {
                return trtNo;
            }
            set
            {
                if(trtNo != value)
                {
                    trtNo = value;
                    NotifyPropertyChanged(nameof(TrtNo));
                }                
            }
        }

        public ICommand OkCommand
        {
            get;
            private set;
        }

        public ICommand CancelCommand
        {
            get;
            private set;
        }

        private void Cancel_Execute(object obj)
        {
            // CloseTask is started without being awaited, so the command returns before the popup
            // is gone.
            CloseTask(false);
        }

        private void Ok_Execute(object obj)
        {
            CloseTask(true);
        }

        private async Task CloseTask(bool result)
        {
            // A second OK or Cancel (a double tap) is ignored, so one popup is popped and one
            // result set.
            if (isClosing)
                return;
            isClosing = true;

            // The popup is removed before the result is set, so code awaiting PageClosedTask
            // resumes only after the page has closed.
            await PopupNavigation.PopAsync(true);

            // SetResult may be called only once per source, and the isClosing guard keeps a second
            // tap from reaching it.
            this.PageClosedTaskCompletionSource.SetResult(result);
        }
    }
}
