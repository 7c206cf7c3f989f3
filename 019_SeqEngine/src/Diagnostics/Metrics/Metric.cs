/*
 * Immutable record of one metric reading: its identity fields, its value and its attributes, all
 * fixed at construction.
 */
using System.Collections.Frozen;

namespace Seq.Engine.Diagnostics.Metrics;

public class Metric
{
    public Metric(
        string scope,
        string name,
        MetricKind kind,
        string description,
        MetricValue value,
        string unit,
        IMetricAttributes? attributes = null)
    {
        // Null attributes become NoAttributes.Instance, so Attributes is never null and callers
        // such as formatters can enumerate it directly.
        Attributes = attributes ?? NoAttributes.Instance;
        Scope = scope;
        Name = name;
        Kind = kind;
        Description = description;
        Value = value;
        Unit = unit;
    }

    public string Scope { get; }

    public string Name { get; }

    public MetricKind Kind { get; }

    public string Description { get; }

    public string Unit { get; }

    public MetricValue Value { get; }

    public IMetricAttributes Attributes { get; }
}
