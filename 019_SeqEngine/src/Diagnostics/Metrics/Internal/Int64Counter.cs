namespace Seq.Engine.Diagnostics.Metrics.Internal;

/// <summary>
/// A single cumulative int64 total with no attributes.
/// </summary>
public sealed class Int64Counter : InternalMetricInstrument
{
    public Int64Counter(MetricDescriptor descriptor) : base(descriptor)
    {
    }

    public void Increment() => _value.Increment();
    public void Add(long count) => _value.Add(count);

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues() => Single(_value);

    private readonly StoredInt64MetricValue _value = new(0);
}
