/*
 * Builds exponential histogram data points from histogram snapshots. ToOtlpDataPoint copies count,
 * sum, scale and the zero-bucket figures, and fills only the positive buckets from the snapshot's
 * trimmed counts. ToSeqDataPoint builds that OTLP point first and hands it to FromOtlp, so both
 * outputs carry the same values.
 */
using System.Linq;
using OpenTelemetry.Proto.Metrics.V1;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Features.OpenTelemetry;

namespace Seq.Diagnostics.Metrics;

/// <summary>
/// Converts a point-in-time <see cref="HistogramSnapshot"/> into exponential histogram export data points.
/// </summary>
static class HistogramConversions
{
    public static ExponentialHistogramDataPoint ToOtlpDataPoint(HistogramSnapshot snapshot)
    {
        var (offset, counts) = snapshot.Trim();

        var point = new ExponentialHistogramDataPoint
        {
            Count = (ulong)snapshot.Count,
            Sum = snapshot.Sum,
            Scale = snapshot.Scale,
            ZeroCount = (ulong)snapshot.ZeroCount,
            ZeroThreshold = snapshot.ZeroThreshold,
            Positive = new ExponentialHistogramDataPoint.Types.Buckets
            {
                Offset = offset,
            },
        };
        // Each bucket count is cast to ulong to match the element type of the protobuf bucket
        // list.
        point.Positive.BucketCounts.AddRange(counts.Select(count => (ulong)count));
        return point;
    }

    public static SeqExponentialHistogramDataPoint ToSeqDataPoint(this HistogramSnapshot snapshot)
        => SeqExponentialHistogramDataPoint.FromOtlp(ToOtlpDataPoint(snapshot));
}
