/*
 * An int64 counter that can move both up and down, such as a count of active items. It starts at
 * zero and its current total is reported without attributes.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

public sealed class Int64UpDownCounter : InternalMetricInstrument
{
    private readonly StoredInt64MetricValue _value = new(0);

    public Int64UpDownCounter(MetricDescriptor descriptor) : base(descriptor) { }

    public void Increment() => _value.Increment();
    public void Decrement() => _value.Decrement();
    public void Add(long count) => _value.Add(count);

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues() => Single(_value);
}
