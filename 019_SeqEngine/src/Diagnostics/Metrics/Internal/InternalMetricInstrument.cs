/*
 * Base class for the in-process instruments. Each subclass produces pairs of attributes and values
 * from ReadValues, and ReadMetrics stamps each pair with the descriptor's scope, name, kind,
 * description and unit to form Metric records. Single and Each cover the two usual shapes: one
 * unattributed value, or one value per attribute set.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

public abstract class InternalMetricInstrument
{
    public MetricDescriptor Descriptor => _descriptor;

    /// <summary>
    /// Lazy: ReadValues runs only when the result is enumerated, so a computed gauge's delegate
    /// runs at that point.
    /// </summary>
    public IEnumerable<Metric> ReadMetrics()
#pragma warning disable S6966 // Awaitable method should be used
        => ReadValues().Select(series => new Metric(Descriptor.Scope, Descriptor.Name, Descriptor.Kind, Descriptor.Description, series.Value, Descriptor.Unit, series.Key));
#pragma warning restore S6966

    protected abstract IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> ReadValues();


    protected InternalMetricInstrument(MetricDescriptor descriptor)
    {
        _descriptor = descriptor;
    }


    // Convenience helpers for implementing ReadValues.
    protected static IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> Single(MetricValue value)
    {
        yield return new(NoAttributes.Instance, value);
    }
    /// <summary>
    /// Only widens each value to MetricValue, and the keys pass through unchanged.
    /// </summary>
    protected static IEnumerable<KeyValuePair<IMetricAttributes, MetricValue>> Each<TValue>(IEnumerable<KeyValuePair<IMetricAttributes, TValue>> series) where TValue : MetricValue
        => series.Select(s => new KeyValuePair<IMetricAttributes, MetricValue>(s.Key, s.Value));


    private MetricDescriptor _descriptor;
}
