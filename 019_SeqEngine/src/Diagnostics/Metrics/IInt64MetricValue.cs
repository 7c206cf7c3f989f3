namespace Seq.Engine.Diagnostics.Metrics;

/// <summary>
/// A computed or precomputed metric (point) value of type 64-bit integer.
/// </summary>
public interface IInt64MetricValue
{
    long Value { get; }
}
