/*
 * A gauge that holds the most recent int64 measurement and reports nothing until the first
 * Measure.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

public sealed class Int64Gauge : InternalMetricInstrument
{
    /// <summary>
    /// Volatile, because the flag is read on the reporting path; it is set only after the value has
    /// been stored.
    /// </summary>
    private volatile bool _isMeasured;
    private readonly StoredInt64MetricValue _value = new(0);

    public Int64Gauge(MetricDescriptor descriptor) : base(descriptor) { }

    public void Measure(long measurement)
    {
        _value.Set(measurement);
        _isMeasured = true;
    }

    protected override IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues()
    {
        // Before any measurement, no series is reported instead of a misleading zero.
        if (!_isMeasured)
            return [];

        return Single(_value);
    }
}
