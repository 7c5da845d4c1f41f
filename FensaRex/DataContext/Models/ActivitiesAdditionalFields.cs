/*
 * SQLite row holding one additional field of an activity: its current value, previous value, value
 * type name, selection data and edit or conflict flags. The row is keyed by an auto-incremented
 * Id.
 */
namespace FensaRex.DataContext.Models
{
    public class ActivitiesAdditionalFields
    {
        [SQLite.PrimaryKey]
        [SQLite.AutoIncrement]
        public int Id { get; set; }
        public string ExtractName { get; set; }
        public bool IsEdited { get; set; }
        public string FieldValue { get; set; }
        public string OldValue { get; set; }
        /// <summary>
        /// Both activity ids are stored side by side, so a row points to its activity through the
        /// pair rather than through a single key.
        /// </summary>
        public int ActivityIncId { get; set; }
        public int ActivitySqlId { get; set; }
        public string TypeOfValue { get; set; }
        public bool IgnoreConflict { get; set; }
        public bool DoNotUpdate { get; set; }
        public string SelectionData { get; set; }
    }
}
