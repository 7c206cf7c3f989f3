/*
 * Splits a sequence lazily into arrays of batchSize items, yielding each array as soon as it
 * fills, with any leftovers in a shorter final array.
 */
using System;
using System.Collections.Generic;

namespace Seq.Storage.Util.Linq
{
    static class EnumerableExtensions
    {
        public static IEnumerable<T[]> Batch<T>(
            this IEnumerable<T> enumerable,
            int batchSize)
        {
            T[] currentBatch = null;
            var currentIndex = 0;

            foreach (var item in enumerable)
            {
                // A new array is allocated per batch, so arrays already yielded are never
                // overwritten by later items.
                if (currentBatch == null)
                    currentBatch = new T[batchSize];

                // set the item
                currentBatch[currentIndex] = item;
                currentIndex++;

                // batch is done - return it
                if (currentIndex == batchSize)
                {
                    yield return currentBatch;

                    currentIndex = 0;
                    currentBatch = null;
                }
            }

            // last batch with leftover items
            if (currentIndex > 0)
            {
                // Example: 7 items with batchSize 3 yield [a,b,c], [d,e,f], then a third array cut
                // from length 3 to 1 holding g; an empty source yields nothing.
                Array.Resize(ref currentBatch, currentIndex);
                yield return currentBatch;
            }
        }
    }
}
