/*
 * Turns a count and a bucket position into a bucket with numeric bounds and a midpoint, which it
 * gets from SeqHistogram.BaseToDimensions.
 */
namespace Seq.Features.OpenTelemetry;

/// <summary>
/// One bucket of an exponential histogram point.
/// </summary>
class SeqHistogramExponentialBucket
{
    public decimal from { get; set; }

    public decimal to { get; set; }

    public decimal midpoint { get; set; }

    public ulong count { get; set; }

    /// <summary>
    /// The absolute bucket index is the position plus the point's offset, so ix 2 with offset -3
    /// gives -1.
    /// </summary>
    public static SeqHistogramExponentialBucket FromPositive(ulong count, double logBase, int ix, int offset)
        => From(count, SeqHistogram.BaseToDimensions(logBase, ix + offset, isNegative: false));

    /// <summary>
    /// The index arithmetic is the same, but isNegative is passed as true.
    /// </summary>
    public static SeqHistogramExponentialBucket FromNegative(ulong count, double logBase, int ix, int offset)
        => From(count, SeqHistogram.BaseToDimensions(logBase, ix + offset, isNegative: true));

    static SeqHistogramExponentialBucket From(ulong count, ExponentialBucketDimensions dimensions)
        => new() { from = dimensions.From, to = dimensions.To, midpoint = dimensions.Midpoint, count = count };
}
