/*
 * SQLite row recording one field conflict: the field name, owner code, new and old values and
 * whether it is marked for update.
 */
using SQLite;

namespace FensaRex.DataContext.Models
{
    public class Conflict
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        public string PrimaryCode { get; set; }
        public string Value { get; set; }
        public string OldValue { get; set; }
        public bool IsMarkedForUpdate { get; set; }

    }
}
