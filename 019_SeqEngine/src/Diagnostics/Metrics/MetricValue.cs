namespace Seq.Engine.Diagnostics.Metrics;

// Represents a metric attribute value, which may be point-in-time calculations
// or recorded counters.
public abstract class MetricValue
{
}
