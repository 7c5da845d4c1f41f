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
            int indx = -1;

            IEnumerator enumerator = self.GetEnumerator();
            enumerator.Reset();
            int i = 0;

            while (enumerator.MoveNext())
            {
                // Compares by reference, so equal strings or boxed values that are separate
                // objects are never found.
                if (enumerator.Current == obj)
                {
                    indx = i;
                    break;
                }
                i++;
            }

            return indx;
        }
    }
}
