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
    Histogram,

    // Names the host's metric readers and sources use for the kinds above.
    Sum = Counter,
    CounterInt64 = Counter,
    Number = Point,
    Exponential = Histogram,
    Distribution = Histogram
}
