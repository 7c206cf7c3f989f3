/*
 * Reports a double gauge whose value comes from the supplied delegate each time values are read,
 * so nothing is stored between reads.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

public sealed class DoubleComputedGauge : InternalMetricInstrument
{
    public DoubleComputedGauge(MetricDescriptor descriptor, Func<double?> compute) : base(descriptor)
    {
        _compute = compute;
    }

    public double? Compute() => _compute();

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues()
    {
        var value = _compute();
        // A null result means no reading, and the instrument yields no series at all rather than a
        // zero.
        if (value == null)
            return [];

        return Single(new StoredDoubleMetricValue(value.GetValueOrDefault()));
    }

    private Func<double?> _compute;
}
