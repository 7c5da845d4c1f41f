using System.Collections.Generic;

namespace FensaRex.DataContext.Models
{
    /// <summary>
    /// Study sync result whose Documents hides the base property with study documents.
    /// </summary>
    public class StudySyncResultModel : SyncResultModel
    {
        public IEnumerable<StudyElectronicDocument> Documents { get; set; }
    }
}
