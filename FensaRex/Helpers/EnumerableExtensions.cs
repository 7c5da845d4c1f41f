using System.Collections;

namespace FensaRex.Helpers
{
    /// <summary>
    /// Static class for extensions to System.Collections.IEnumerable
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Gets index of the object in enumerable. Returns -1 if objecr is not found
        /// </summary>
        /// <param name="self">The variable on which the function is called</param>
        /// <param name="obj">The searched object</param>
        /// <returns>Index</returns>
        public static int IndexOf(this IEnumerable self, object obj)
        {
            // Stays -1 when the sequence is empty or holds no match, and only the first match's
            // zero-based position is returned.
            int index = -1;

            // A fresh enumerator already starts before the first element, so it needs no Reset
            // (which iterator blocks and LINQ queries do not support).
            IEnumerator enumerator = self.GetEnumerator();
            int i = 0;

            while (enumerator.MoveNext())
            {
                // Compares with Equals, so equal strings or boxed values that are separate
                // objects are found too.
                if (Equals(enumerator.Current, obj))
                {
                    index = i;
                    break;
                }
                i++;
            }

            return index;
        }
    }
}
