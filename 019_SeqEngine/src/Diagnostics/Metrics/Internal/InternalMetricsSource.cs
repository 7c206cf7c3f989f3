/*
 * Gathers the instruments declared as public static properties of a type by reading each property
 * once at construction. It skips values that are not InternalMetricInstrument, then serves their
 * metrics and descriptors.
 */
using System.Reflection;

namespace Seq.Engine.Diagnostics.Metrics.Internal;

public sealed class InternalMetricsSource : IMetricsSource
{
    private readonly IReadOnlyList<InternalMetricInstrument> _instruments;

    public InternalMetricsSource(Type declaringType)
    {
        _instruments = declaringType.GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Select(property => property.GetValue(null))
            .OfType<InternalMetricInstrument>()
            .ToList();
    }

    public IEnumerable<Metric> ReadMetrics()
    {
        // Materialized, so every instrument is read now rather than when the caller enumerates.
        return [.. _instruments.SelectMany(instrument => instrument.ReadMetrics())];
    }

    public IEnumerable<MetricDescriptor> DescribeMetrics()
        => _instruments.Select(instrument => instrument.Descriptor);
}
