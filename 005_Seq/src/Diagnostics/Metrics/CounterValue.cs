using System;
using Seq.Engine.Diagnostics.Metrics;

namespace Seq.Diagnostics.Metrics;

/// <summary>
/// Converts a snapshot metric value to a uniform form for counter export. Integer and floating-point values are
/// handled; unavailable values, and floating-point values that are not finite or lie outside the range of
/// <see cref="decimal"/>, are not read.
/// </summary>
readonly record struct CounterValue(decimal Value, bool IsFloatingPoint)
{
    public static bool TryRead(Metric metric, out CounterValue value)
    {
        switch (metric.Value)
        {
            case UnavailableMetricValue:
                value = default;
                return false;
            case IInt64MetricValue int64Value:
                // Every Int64 value fits in decimal, so no range check is needed.
                value = new CounterValue(int64Value.Value, IsFloatingPoint: false);
                return true;
            case IDoubleMetricValue doubleValue:
                var finiteValue = doubleValue.Value;
                // The decimal cast throws for NaN, infinities and magnitudes beyond decimal's
                // range (about 7.9e28). For example, 1e30 is rejected here instead.
                if (!double.IsFinite(finiteValue) || Math.Abs(finiteValue) >= (double)decimal.MaxValue)
                {
                    value = default;
                    return false;
                }

                value = new CounterValue((decimal)finiteValue, IsFloatingPoint: true);
                return true;
            default:
                // Unknown value types throw instead of being dropped.
                throw new ArgumentOutOfRangeException(nameof(metric), $"Unsupported metric counter value type `{metric.Value.GetType()}`.");
        }
    }
}
