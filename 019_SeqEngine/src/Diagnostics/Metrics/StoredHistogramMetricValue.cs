/*
 * An exponential histogram with eight buckets per power of two, covering values above 2^-20 up to
 * 2^20, plus a zero bucket for smaller values. One lock guards all the counters, so Snapshot
 * copies a consistent set.
 */
using System.Globalization;

namespace Seq.Engine.Diagnostics.Metrics;

public sealed class StoredHistogramMetricValue: MetricValue, IHistogramMetricValue
{
    public const int Scale = 3;
    const int MinIndex = -160;
    const int MaxIndex = 159;

    public static double ZeroThreshold { get; } = Math.Pow(2, -20);

    readonly Lock _lock      = new();
    readonly long[] _buckets = new long[MaxIndex - MinIndex + 1];

    long _zeroBucket;
    long _count;
    long _outOfRangeBucket;
    double _sum;

    public void Record(double value)
    {
        if (double.IsNaN(value)) return;
        // Values at or below the threshold, including zero and negatives, are counted in the zero
        // bucket and added to the sum.
        if (value <= ZeroThreshold)
        {
            using (_lock.EnterScope())
            {
                _zeroBucket++;
                _count++;
                _sum += value;
            }

            return;
        }

        // Bucket i holds values in (2^(i/8), 2^((i+1)/8)]. For example, 1.5 gives log2 0.585,
        // times 8 is 4.68, ceiling 5, minus 1 is index 4, which is array slot 164.
        var rawIndex = (int)Math.Ceiling(Math.Log2(value) * (1 << Scale)) - 1;
        var index = Math.Clamp(rawIndex, MinIndex, MaxIndex);

        using (_lock.EnterScope())
        {
            // Values above 2^20 are counted only in this bucket and leave count and sum unchanged.
            if (index != rawIndex)
            {
                _outOfRangeBucket++;
                return;
            }

            _buckets[index - MinIndex]++;
            _count++;
            _sum += value;
        }
    }

    public HistogramSnapshot Snapshot()
    {
        var buckets = new long[_buckets.Length];
        long count, zeroBucket, outOfRangeBucket;
        double sum;
        using (_lock.EnterScope())
        {
            _buckets.CopyTo(buckets, 0);
            count = _count;
            zeroBucket = _zeroBucket;
            outOfRangeBucket = _outOfRangeBucket;
            sum = _sum;
        }
        return new HistogramSnapshot(count, sum, zeroBucket, outOfRangeBucket, MinIndex, buckets);
    }

    public override string ToString()
    {
        var snapshot = Snapshot();
        return string.Create(CultureInfo.InvariantCulture, $"count={snapshot.Count}, sum={snapshot.Sum}");
    }
}
