namespace Seq.Features.OpenTelemetry;

/// <summary>
/// The base is 2^(2^-scale): scale 0 gives 2, scale 1 gives about 1.414, and scale -1 gives 4.
/// </summary>
public static class SeqHistogram
{
    // Takes a scale and produces the base of the boundaries, which grow both negative and positive on the power scale.
    public static double ScaleToBase(int scale)
        => Math.Pow(2, Math.Pow(2, -scale));

    // Converting from OpenTelemetry's exponential histogram's compact representation is straightforward, although note that
    // while all bucket indexes are positive, calculating the final bucket boundaries requires care around negative zero.
    public static ExponentialBucketDimensions BaseToDimensions(double logBase, int histogramIndex, bool isNegative)
    {
        // Bucket i spans base^i to base^(i+1). For example, base 2 and index 3 give 8..16 with
        // midpoint 12. The midpoint is arithmetic, not geometric.
        double from = Math.Pow(logBase, histogramIndex);
        double to = from * logBase;
        if (!isNegative)
        {
            return new ExponentialBucketDimensions(ToDecimalSaturated(from), ToDecimalSaturated(to), ToDecimalSaturated(from + (to - from) / 2));
        }

        // Mirrors the positive range, so that index gives -16..-8 with midpoint -12.
        return new ExponentialBucketDimensions(ToDecimalSaturated(to * -1), ToDecimalSaturated(from * -1), ToDecimalSaturated((from + (to - from) / 2) * -1));
    }

    public static decimal ToDecimalSaturated(double value)
    {
        // We use decimal instead of the floating point used by OpenTelemetry. OpenTelemetry permits floating points to take
        // +/- infinity as values. We'll saturate here to decimals min/max values instead. NaN maps to zero.
        if (double.IsNaN(value))
        {
            return decimal.Zero;
        }

        // Infinities and out-of-range values saturate here instead of reaching the decimal cast,
        // which throws on overflow.
        if (value >= (double)decimal.MaxValue)
        {
            return decimal.MaxValue;
        }

        if (value <= (double)decimal.MinValue)
        {
            return decimal.MinValue;
        }

        return (decimal)value;
    }
}
