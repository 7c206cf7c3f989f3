/*
 * A metric value that is read by taking a HistogramSnapshot.
 */
namespace Seq.Engine.Diagnostics.Metrics;

public interface IHistogramMetricValue
{
    HistogramSnapshot Snapshot();
}
