/*
 * Lazily splits a sequence into arrays of batchSize items, allocating each array only when its
 * first item arrives.
 */
namespace Seq.Engine.Util.Linq;

static class EnumerableExtensions
{
    public static IEnumerable<T[]> Batch<T> (this IEnumerable<T> enumerable, int batchSize)
    {
        T[]? batch = null;
        int count = 0;
        foreach (T item in enumerable)
        {
            batch ??= new T[batchSize];
            batch[count] = item;
            ++count;

            if (count == batchSize)
            {
                yield return batch;
                count = 0;
                batch = null;
            }
        }

        // For example, 7 items with batchSize 3 yield 3, 3 and then 1 trimmed item. Empty input
        // yields nothing.
        if (count > 0)
        {
            Array.Resize (ref batch!, count);
            yield return batch;
        }
    }
}
