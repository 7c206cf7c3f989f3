namespace Seq.Engine.Diagnostics.Metrics;

public enum MetricKind
{
    Counter,
    Gauge,
    /// <summary>
    /// NativeClusterNodeMetrics reports all of its values with this kind.
    /// </summary>
    Point,
    Max,
    Histogram
}
