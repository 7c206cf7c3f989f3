/*
 * A placeholder metric value; each Value read returns a new instance.
 */
namespace Seq.Engine.Diagnostics.Metrics;

public sealed class UnavailableMetricValue : MetricValue
{
    public static UnavailableMetricValue Value => new();

    public override string ToString() => "Unavailable";
}
