/*
 * A cumulative int64 counter that also feeds each increment or added count into a RateCounter.
 * Only the stored total is reported as a metric, and the aggregator is reachable only through
 * GetAggregator.
 */
using Seq.Engine.Diagnostics.Counters;

namespace Seq.Engine.Diagnostics.Metrics.Internal;

public sealed class Int64AggregatingCounter : InternalMetricInstrument
{
    public Int64AggregatingCounter(MetricDescriptor descriptor) : base(descriptor)
    {
    }

    public StoredInt64MetricValue GetStoredValue() => _value;
    public RateCounter GetAggregator() => _aggregator;

    public void Increment()
    {
        _value.Increment();
        _aggregator.Increment();
    }

    public void Add(long count)
    {
        _value.Add(count);
        _aggregator.Measure(count);
    }

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues() => Single(_value);

    private readonly RateCounter _aggregator = new(null);
    private readonly StoredInt64MetricValue _value = new(0);
}
