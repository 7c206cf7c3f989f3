/*
 * Two histogram instruments. The generic one keeps a separate StoredHistogramMetricValue for each
 * distinct attribute set through MetricSeries, and the plain one keeps a single value reported
 * without attributes. Both accept raw doubles or TimeSpans, and durations are recorded in seconds,
 * so 1500 ms records 1.5.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

public sealed class Histogram<TAttributes> : InternalMetricInstrument where TAttributes : IDeclaredMetricAttributes, IEquatable<TAttributes>
{
    /// <summary>
    /// The factory gives each new attribute set its own empty histogram, and
    /// MetricSeries.DefaultLimit is passed as the series limit.
    /// </summary>
    private readonly MetricSeries<TAttributes, StoredHistogramMetricValue> _series = new(() => new StoredHistogramMetricValue(), MetricSeries.DefaultLimit);

    public Histogram(MetricDescriptor descriptor) : base(descriptor) { }

    public void Record(double value, TAttributes attributes) => _series[attributes].Record(value);
    public void Record(TimeSpan duration, TAttributes attributes) => _series[attributes].Record(duration.TotalSeconds);

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues() => Each(_series.Recorded);
}


public sealed class Histogram : InternalMetricInstrument
{
    private readonly StoredHistogramMetricValue _value = new();

    public Histogram(MetricDescriptor descriptor) : base(descriptor) { }

    public void Record(double value) => _value.Record(value);
    public void Record(TimeSpan duration) => _value.Record(duration.TotalSeconds);

    /// <summary>
    /// The single value is reported even before anything has been recorded.
    /// </summary>
    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues() => Single(_value);
}
