/*
 * Value key made of a SqlId and an IncId. Two keys are equal only when both ids match.
 */
using System;

namespace FensaRex.DataContext.Models
{
    public struct OwnerKey : IEquatable<OwnerKey>
    {
        public int SqlId { get; set; }
        public int IncId { get; set; }

        public static OwnerKey NewFrom(int sqlId, int incId)
        {
            return new OwnerKey
            {
                SqlId = sqlId,
                IncId = incId
            };
        }

        public bool Equals(OwnerKey obj)
        {
            // For example, (5, 7) equals (5, 7) but not (5, 8).
            return SqlId == obj.SqlId && IncId == obj.IncId;
        }
    }
}
