namespace Seq.Engine.Diagnostics.Metrics;

/// <summary>
/// A computed or precomputed metric (point) value of type 64-bit double.
/// </summary>
public interface IDoubleMetricValue
{
    double Value { get; }
}
