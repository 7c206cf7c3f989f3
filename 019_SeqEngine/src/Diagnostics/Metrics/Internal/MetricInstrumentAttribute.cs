/*
 * Gives an instrument property the metric name and optional unit that ScopeMeter reads.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

[AttributeUsage(AttributeTargets.Property)]
public sealed class MetricInstrumentAttribute(string name) : Attribute
{
    public string Name { get; } = name;
    public string? Unit { get; init; }
}
