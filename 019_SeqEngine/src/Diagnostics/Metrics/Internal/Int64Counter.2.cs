namespace Seq.Engine.Diagnostics.Metrics.Internal;

/// <summary>
/// One cumulative total per distinct attribute value, capped at 1000 series.
/// </summary>
public sealed class Int64Counter<TAttributes> : InternalMetricInstrument where TAttributes : IDeclaredMetricAttributes, IEquatable<TAttributes>
{
    private readonly MetricSeries<TAttributes, StoredInt64MetricValue> _series = new(() => new StoredInt64MetricValue(0), 1000);

    public Int64Counter(MetricDescriptor descriptor) : base(descriptor) { }

    public void Increment(TAttributes attributes) => _series[attributes].Increment();
    public void Add(long count, TAttributes attributes) => _series[attributes].Add(count);

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues() => Each(_series.Recorded);
}
