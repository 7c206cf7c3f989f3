/*
 * Immutable capture of a histogram's cumulative counters and bucket counts. Interval deltas come
 * from subtracting an earlier snapshot, and compact bucket ranges come from trimming zero runs.
 */
namespace Seq.Engine.Diagnostics.Metrics;

public sealed record HistogramSnapshot(
    long Count, double Sum, long ZeroCount, long DiscardedCount, int Offset, long[] BucketCounts)
{
    public int Scale => 3;

    public double ZeroThreshold => StoredHistogramMetricValue.ZeroThreshold;

    public HistogramSnapshot Subtract(HistogramSnapshot previous)
    {
        // Expects previous to hold at least as many buckets aligned on the same offset, since this
        // snapshot's Offset is kept as is.
        var newBuckets = new long[BucketCounts.Length];
        for (var i = 0; i < newBuckets.Length; i++)
            newBuckets[i] = BucketCounts[i] - previous.BucketCounts[i];

        return new HistogramSnapshot(
            Count - previous.Count,
            Sum - previous.Sum,
            ZeroCount - previous.ZeroCount,
            DiscardedCount - previous.DiscardedCount,
            Offset,
            newBuckets);
    }

    /// <summary>
    /// Returns Offset, Buckets - with leading/trailing run of zero-value buckets removed.
    /// </summary>
    public (int offset, ArraySegment<long> buckets) Trim()
    {
        var first = Array.FindIndex(BucketCounts, c => c != 0);
        if (first < 0) return (0, ArraySegment<long>.Empty);
        var last = Array.FindLastIndex(BucketCounts, c => c != 0);
        // E.g. Offset 10 with buckets [0,0,3,0,5,0] gives first 2 and last 4, so the result is
        // (12, [3,0,5]) as a view over the same array.
        return (Offset + first, new ArraySegment<long>(BucketCounts, first, last - first + 1));
    }
}
