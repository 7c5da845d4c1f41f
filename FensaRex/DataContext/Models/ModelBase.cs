using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FensaRex.DataContext.Models
{
    /// <summary>
    /// Base of the models, several of which are SQLite tables; raises PropertyChanged for the UI.
    /// </summary>
    public class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
