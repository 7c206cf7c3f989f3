/*
 * Attribute set holding exactly one pair, otel.metric.overflow=true; Instance is the default
 * value, and every value behaves the same.
 */
using System.Collections.Frozen;

namespace Seq.Engine.Diagnostics.Metrics;

public readonly record struct OverflowAttributes : IMetricAttributes
{
    static OverflowAttributes()
    {
    }

    public static OverflowAttributes Instance { get; }

    public IEnumerable<KeyValuePair<string, object>> GetAttributes()
    {
        return new[] { new KeyValuePair<string, object>("otel.metric.overflow", true) };
    }
}
