/*
 * Copies a sequence into a new unbounded BlockingCollection in enumeration order for
 * producer-consumer use; the collection is not marked complete for adding.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace FensaRex.Helpers
{
    public static class CustomExtensions
    {
        public static BlockingCollection<T> ToBlockingCollection<T>(
            this IEnumerable<T> listToConvert)
        {
            BlockingCollection<T> blockingCollection = new BlockingCollection<T>();

            foreach (var item in listToConvert)
            {
                blockingCollection.Add(item);
            }

            return blockingCollection;
        }
    }
}
