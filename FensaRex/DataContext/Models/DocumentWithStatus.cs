/*
 * Wraps an ElectronicDocument and derives a display status and an upper-cased creator from it. The
 * status is worked out from the document's sync-pending and checked-out flags each time it is
 * read.
 */
namespace FensaRex.DataContext.Models
{
    public class DocumentWithStatus
    {
        public ElectronicDocument Document { get; set; }
        public DocumentStatus DocumentStatus 
        { 
            get
            {
                if (Document != null)
                {
                    // A document that is pending sync and not checked out maps to NotSynced.
                    if (Document.IsSyncPending && !Document.IsFileCheckOut)
                    {
                        return DocumentStatus.NotSynced;
                    }
                    // A document that is both pending sync and checked out falls through to here,
                    // so CheckedOut wins over NotSynced.
                    if (Document.IsFileCheckOut)
                    {
                        return DocumentStatus.CheckedOut;
                    }
                }
                // A null document, or one with neither flag set, reports CheckedIn.
                return DocumentStatus.CheckedIn;
            }
        }
        public string DocumentCreator
        {
            get
            {
                // A null creator gives null instead of failing on ToUpper; otherwise "jdoe" is
                // shown as "JDOE".
                if (Document.Creator == null)
                {
                    return null;
                }
                return Document.Creator.ToUpper();
            }
        }
    }
}
