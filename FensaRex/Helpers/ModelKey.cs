namespace FensaRex.Helpers
{
    using System;

    /// <summary>
    /// Data content(ModelKey-SqlId and IncId as the Key).
    /// </summary>
    /// <seealso cref="IEquatable{T}" />
    public struct ModelKey : IEquatable<ModelKey>
    {
        /// <summary>
        /// Gets or sets the SQL identifier.
        /// </summary>
        /// <value>The SQL identifier.</value>
        public short SqlId { get; set; }

        /// <summary>
        /// Gets or sets the inc identifier.
        /// </summary>
        /// <value>The inc identifier.</value>
        public int IncId { get; set; }

        /// <summary>
        /// Creates a new from the specified SQL id.
        /// </summary>
        /// <param name="sqlId">The SQL id.</param>
        /// <param name="incId">The inc id.</param>
        /// <returns>Model key.</returns>
        public static ModelKey NewFrom(short sqlId, int incId)
        {
            // Two keys are equal when both SqlId and IncId match.
            return new ModelKey { SqlId = sqlId, IncId = incId };
        }

        /// <summary>
        /// Equalses the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns><c>true</c> if both objects are equal, <c>false</c> otherwise.</returns>
        public bool Equals(ModelKey obj)
        {
            // Equality uses both parts of the key.
            return SqlId == obj.SqlId && IncId == obj.IncId;
        }
    }
}
