using OpenTelemetry.Proto.Metrics.V1;

namespace Seq.Features.OpenTelemetry;

/// <summary>
/// Decimal form of an explicit-bounds histogram point.
/// </summary>
class SeqFixedHistogramDataPoint
{
    public decimal min { get; set; }

    public decimal max { get; set; }

    public decimal sum { get; set; }

    public decimal count { get; set; }

    public SeqHistogramFixedBucket[] buckets { get; set; } = Array.Empty<SeqHistogramFixedBucket>();

    public static SeqFixedHistogramDataPoint FromOtlp(HistogramDataPoint point)
    {
        // A mis-sized histogram yields no buckets, so the sum and count fallbacks then give zero.
        var buckets = MapBucketCounts(point.BucketCounts, point.ExplicitBounds).ToArray();
        
        return new SeqFixedHistogramDataPoint
        {
            min = SeqHistogram.ToDecimalSaturated(point.Min),
            max = SeqHistogram.ToDecimalSaturated(point.Max),
            // OpenTelemetry's data model says 'If sum is an invalid floating-point value, HasSum will return false.'
            // If 'Sum' is NaN then it isn't valid and so we go hell-for-leather and compute a sum from the midpoints.
            sum = point.HasSum && point.Sum != 0 && !!!double.IsNaN(point.Sum)
                    ? SeqHistogram.ToDecimalSaturated(point.Sum)
                    : buckets.Sum(MidpointSum),
            count = point.Count == 0 ? buckets.Sum(b => (decimal)b.count) : SeqHistogram.ToDecimalSaturated(point.Count),
            buckets = buckets
        };
    }

    /// <summary>
    /// Gives one representative value per bucket: the midpoint when both bounds are known,
    /// otherwise the single known bound. For example, (2, 6] gives 4, (null, 5] gives 5, and a 0..0
    /// bucket gives 0.
    /// </summary>
    static decimal MidpointSum(SeqHistogramFixedBucket bucket)
    {
        if (bucket.from != null && bucket.to != null && !(bucket.from == 0 && bucket.to == 0))
        {
            return (bucket.from.Value + bucket.to.Value) / 2;
        }

        return bucket.from != null ? bucket.from.Value : bucket.to.GetValueOrDefault();
    }

    static IEnumerable<SeqHistogramFixedBucket> MapBucketCounts(IReadOnlyList<ulong> bucketCounts, IReadOnlyList<double> explicitBounds)
    {
        // Bucket counts correspond to bucket bounds by index with a premature exit if mis-sized:
        // to = bounds[index]
        // from = bounds[index - 1]
        // Special cases:
        // from = null when index == 0
        // to = null when index == bounds.Count
        if (bucketCounts.Count != explicitBounds.Count + 1)
        {
            // This is a malformed histogram. It has more than one additional bucket, which
            // would be unforgiveable, or fewer buckets than expected, which we're just going
            // to handle as a lost cause and bail.
            return Array.Empty<SeqHistogramFixedBucket>();
        }

        // Bounds are assigned before empty buckets are filtered, so the remaining buckets keep
        // their true ranges. For example, bounds [1, 5] with counts [3, 0, 2] give (null, 1] and
        // (5, null).
        return bucketCounts.Select((count, ix) =>
            {
                return new SeqHistogramFixedBucket
                {
                    from = ix > 0 ? SeqHistogram.ToDecimalSaturated(explicitBounds[ix - 1]) : null,
                    to = explicitBounds.Count > ix
                        ? SeqHistogram.ToDecimalSaturated(explicitBounds[ix])
                        : null,
                    count = count,
                };
            }).Where(b => b.count != 0).ToArray();
    }
}
