using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using FensaRex.Commands;

namespace FensaRex.DataContext.ViewModels
{
    /// <summary>
    /// Base of the view models. A view model with edits overrides HasUnsavedChanges and
    /// ExecuteSave, which the navigation commands call before leaving its page.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand BackCommand { get; } = new BackCommand();

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        /// <summary>
        /// Returns false when the save failed, so the caller stays on the page.
        /// </summary>
        public virtual bool ExecuteSave()
        {
            return true;
        }

        public virtual void Dispose()
        {
        }
    }
}
