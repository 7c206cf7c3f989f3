/*
 * Converts an OTLP exponential histogram data point into decimal buckets ordered negative, zero,
 * then positive, along with min, max, sum and count. FromOtlp builds the list with
 * MapExponentialBuckets, using the base from SeqHistogram.ScaleToBase, then fills any missing
 * summary value from the buckets.
 */
using OpenTelemetry.Proto.Metrics.V1;

namespace Seq.Features.OpenTelemetry;

class SeqExponentialHistogramDataPoint
{
    public decimal min { get; set; }

    public decimal max { get; set; }

    public decimal sum { get; set; }

    public decimal count { get; set; }

    public int scale { get; set; }

    public ICollection<SeqHistogramExponentialBucket> buckets { get; set; } = new List<SeqHistogramExponentialBucket>();

    public static SeqExponentialHistogramDataPoint FromOtlp(ExponentialHistogramDataPoint point)
    {
        // Capacity is the negative and positive counts plus one slot for the zero bucket.
        // Zero-count entries are dropped, so this is an upper bound.
        var buckets = new List<SeqHistogramExponentialBucket>((point.Negative?.BucketCounts.Count ?? 0) + (point.Positive?.BucketCounts.Count ?? 0) + 1);
        // The base is 2^(2^-scale): scale 0 gives 2, and scale 1 gives √2 ≈ 1.414.
        var logBase = SeqHistogram.ScaleToBase(point.Scale);
        if (point.Negative != null)
        {
            buckets.AddRange(MapExponentialBuckets(logBase, point.Negative.Offset, point.Negative.BucketCounts, isNegative: true));
        }

        // The zero bucket is added only when it holds values.
        if (point.ZeroCount > 0)
        {
            // This bucket gets an exact range.
            buckets.Add(new SeqHistogramExponentialBucket { midpoint = decimal.Zero, count = point.ZeroCount });
        }
        
        if (point.Positive != null)
        {
            buckets.AddRange(MapExponentialBuckets(logBase, point.Positive.Offset, point.Positive.BucketCounts, isNegative: false));
        }
        
        // Missing min or max falls back to the smallest or largest midpoint, or 0 when there are
        // no buckets. A missing, zero or NaN sum falls back to the unweighted sum of midpoints,
        // and a zero count falls back to the total of bucket counts.
        return new SeqExponentialHistogramDataPoint
        {
            min = point.HasMin ? SeqHistogram.ToDecimalSaturated(point.Min) : buckets.Select(b => b.midpoint).DefaultIfEmpty().Min(),
            max = point.HasMax ? SeqHistogram.ToDecimalSaturated(point.Max) : buckets.Select(b => b.midpoint).DefaultIfEmpty().Max(),
            // OpenTelemetry's data model says 'If sum is an invalid floating-point value, HasSum will return false.'
            // If 'Sum' is NaN then it isn't valid and so we go hell-for-leather and compute a sum from the midpoints.
            sum = point.HasSum && point.Sum != 0 && !!!double.IsNaN(point.Sum)
                    ? SeqHistogram.ToDecimalSaturated(point.Sum)
                    : buckets.Sum(b => b.midpoint),
            count = point.Count == 0 ? buckets.Sum(b => (decimal)b.count) : SeqHistogram.ToDecimalSaturated(point.Count),
            scale = point.Scale,
            buckets = buckets
        };
    }

    static IEnumerable<SeqHistogramExponentialBucket> MapExponentialBuckets(double logBase, int offset, IReadOnlyList<ulong> bucketCounts, bool isNegative)
    {
        // Each bucket keeps its raw index and passes the offset along. Buckets with a zero count
        // are dropped.
        var buckets = bucketCounts
            .Select((count, ix) => (count, ix))
            .Where(pair => pair.count != 0)
            .Select(pair =>
                isNegative ? SeqHistogramExponentialBucket.FromNegative(pair.count, logBase, pair.ix, offset) :
                             SeqHistogramExponentialBucket.FromPositive(pair.count, logBase, pair.ix, offset));

        if (isNegative)
        {
            // Negative buckets are reversed so they run from highest index to lowest.
            buckets = buckets.Reverse();
        }

        return buckets;
    }
}
