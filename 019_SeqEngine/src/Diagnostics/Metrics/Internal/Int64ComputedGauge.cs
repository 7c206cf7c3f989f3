/*
 * Reports an int64 gauge computed by the supplied delegate on each read, so nothing is stored
 * between reads.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

public sealed class Int64ComputedGauge : InternalMetricInstrument
{
    public Int64ComputedGauge(MetricDescriptor descriptor, Func<long?> compute) : base(descriptor)
    {
        _compute = compute;
    }

    public long? Compute() => _compute();

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues()
    {
        var value = _compute();
        // A null result yields no series rather than a zero reading.
        if (value == null)
            return [];

        return Single(new StoredInt64MetricValue(value.GetValueOrDefault()));
    }

    private Func<long?> _compute;
}
