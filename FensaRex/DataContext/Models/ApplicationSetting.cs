/*
 * SQLite row for one application setting. It stores the code, description and value as text
 * alongside a value type name and an editable flag, under an auto-incremented Id.
 */
namespace FensaRex.DataContext.Models
{
    public class ApplicationSetting
    {
        [SQLite.PrimaryKey]
        [SQLite.AutoIncrement]
        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public string TypeOfValue { get; set; }
        public bool IsEditable { get; set; }
    }
}
