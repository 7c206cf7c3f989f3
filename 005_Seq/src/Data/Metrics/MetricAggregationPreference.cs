/*
 * Preferred way to aggregate a metric, from total to percentiles.
 */
namespace Seq.Data.Metrics;

public enum MetricAggregationPreference
{
    Total,

    Sum,

    BucketSum,

    Min,

    Mean,

    Max,

    Percentiles,
}
