/*
 * Cumulative int64 counters. The plain one holds a single total, starting at zero and reported
 * without attributes. The generic one keeps one total for each distinct attribute set, kept by
 * MetricSeries.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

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


public sealed class Int64Counter<TAttributes> : InternalMetricInstrument where TAttributes : IDeclaredMetricAttributes, IEquatable<TAttributes>
{
    /// <summary>
    /// The factory starts each new attribute set at zero, so a first Increment for that set reports
    /// 1.
    /// </summary>
    private readonly MetricSeries<TAttributes, StoredInt64MetricValue> _series = new(() => new StoredInt64MetricValue(0), MetricSeries.DefaultLimit);

    public Int64Counter(MetricDescriptor descriptor) : base(descriptor) { }

    /// <summary>
    /// Attributes must be equatable, because equal attribute values select the same series.
    /// </summary>
    public void Increment(TAttributes attributes) => _series[attributes].Increment();
    public void Add(long count, TAttributes attributes) => _series[attributes].Add(count);

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues() => Each(_series.Recorded);
}
