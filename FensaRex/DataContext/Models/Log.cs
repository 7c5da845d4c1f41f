/*
 * Sync log entry that is both a SQLite row and a bindable view model. It maps the success flag to
 * the text "Updated" or "Failed".
 */
using FensaRex.DataContext.ViewModels;
using SQLite;

namespace FensaRex.DataContext.Models
{
    public class Log : ViewModelBase
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public string OwnerCode { get; set; }
        public string StatusMessage
        {
            get
            {
                if (IsSuccess)
                    return "Updated";
                return "Failed";
            }
        }
    }
}
