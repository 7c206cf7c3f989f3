/*
 * Classifies a metrics instrument by reflecting on its closed generic type. The single type
 * argument must be one of seven numeric types, which decides integer or floating-point recording,
 * and the generic definition decides kind and aggregation. Unsupported instruments return false
 * with the mapping left at default.
 */
using System.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics;

namespace Seq.Engine.Diagnostics.Metrics.Interop;

// Translates a BCL Instrument into its {Kind, Aggregation} pair and value type.
// Pure mapping — no side effects.
public readonly record struct InstrumentMapping(
    MetricKind Kind,
    MeasurementAggregation Aggregation,
    bool IsFloatingPoint
)
{
    public static bool TryCreate(Instrument instrument, out InstrumentMapping mapping)
    {
        mapping = default;

        var type = instrument.GetType();
        // Rejects instruments whose runtime type is not a closed generic, such as non-generic
        // Instrument subclasses.
        if(!type.IsConstructedGenericType)
            return false;

        var args = type.GetGenericArguments();
        if(args.Length != 1)
            return false;

        var valueType = args[0];

        bool floatingPoint;
        // These seven types are the same ones that MeasurementRecorder.CreateListener registers
        // callbacks for.
        if(valueType == typeof(byte) || valueType == typeof(short)
            || valueType == typeof(int) || valueType == typeof(long))
        {
            floatingPoint = false;
        }
        else if(valueType == typeof(float) || valueType == typeof(double)
            || valueType == typeof(decimal))
        {
            floatingPoint = true;
        }
        else
        {
            return false;
        }

        var definition = type.GetGenericTypeDefinition();

        // Observable counters report cumulative totals, so they keep the last value instead of
        // summing; up-down counters and gauges are point metrics. For example, Counter<int> gives
        // Counter, Sum and integer.
        if(definition == typeof(Counter<>))
            mapping = new InstrumentMapping(MetricKind.Counter, MeasurementAggregation.Sum, floatingPoint);
        else if(definition == typeof(ObservableCounter<>))
            mapping = new InstrumentMapping(MetricKind.Counter, MeasurementAggregation.LastValue, floatingPoint);
        else if(definition == typeof(UpDownCounter<>))
            mapping = new InstrumentMapping(MetricKind.Point, MeasurementAggregation.Sum, floatingPoint);
        else if(definition == typeof(ObservableUpDownCounter<>)
            || definition == typeof(ObservableGauge<>)
            || definition == typeof(Gauge<>))
            mapping = new InstrumentMapping(MetricKind.Point, MeasurementAggregation.LastValue, floatingPoint);
        else if(definition == typeof(Histogram<>))
            // Histograms are always recorded as floating point
            mapping = new InstrumentMapping(MetricKind.Histogram, MeasurementAggregation.Distribution, true);
        else
            return false;

        return true;
    }
}
