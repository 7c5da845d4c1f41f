/*
 * Web result carrying four deviation lookup lists: categories, descriptions, reasons and reference
 * types. Only the description list uses the subtype with the GLP and GEP display flags.
 */
using System.Collections.Generic;
using FensaRex.DataContext.Models;

namespace FensaRex.Services.Contexts
{
    public class DeviationLookupContext:BELRAVELWebResultBase
    {
        public IEnumerable<DeviationLookupItem> DeviationCategoryLookupList { get; set; }

        public IEnumerable<DeviationDescriptionLookupItem> DeviationDescriptionLookupList { get; set; }

        public IEnumerable<DeviationLookupItem> DeviationReasonLookupList { get; set; }

        public IEnumerable<DeviationLookupItem> DeviationReferenceTypeLookupList { get; set; }
    }
}
