namespace FensaRex.Helpers
{
    using System;
    /// <summary>
    /// Class GuidExtensions.
    /// </summary>
    public static class GuidExtensions
    {
        /// <summary>
        /// Determines whether the specified Guid is empty.
        /// </summary>
        /// <param name="target">The Guid to be tested.</param>
        /// <returns><c>true</c> if the specified Guid is empty; otherwise, <c>false</c>.</returns>
        public static bool IsEmpty(this Guid target)
        {
            // True only for the all-zero Guid.
            return target == Guid.Empty;
        }
       

    }


}
