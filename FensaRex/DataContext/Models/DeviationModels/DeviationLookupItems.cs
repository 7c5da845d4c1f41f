/*
 * Groups the four kinds of deviation lookup records into one object; no list is created here, so
 * each stays null until a caller assigns it.
 */
using System.Collections.Generic;

namespace FensaRex.DataContext.Models.DeviationModels
{
    /// <summary>
    /// Deviation lookup models
    /// </summary>
    public class DeviationLookupItems
    {
        #region Properties

        public IList<DeviationCategory> DeviationCategories { get; set; }
        public IList<DeviationDescription> DeviationDescriptions { get; set; }
        public IList<DeviationReason> DeviationReasons { get; set; }
        public IList<DeviationReferenceType> DeviationReferenceTypes { get; set; }

        #endregion
    }
}
