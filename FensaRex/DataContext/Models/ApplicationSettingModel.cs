/*
 * Setting shape that uses a Guid id and a FieldCode instead of the SQLite row's integer Id and
 * Code, with the same value fields.
 */
using System;

namespace FensaRex.DataContext.Models
{
    public class ApplicationSettingModel
    {
        public Guid ApplicationSettingId { get; set; }
        public string FieldCode { get; set; }
        public string Value { get; set; }
        public string TypeOfValue { get; set; }
        public string Description { get; set; }
        public bool IsEditable { get; set; }
    }
}
