/*
 * How measurements combine: summed, keeping the last value, or as a distribution.
 */
using Seq.Engine.Diagnostics.Metrics;

namespace Seq.Engine.Diagnostics.Metrics.Interop;

public enum MeasurementAggregation
{
    Sum,
    LastValue,
    Distribution,
}
