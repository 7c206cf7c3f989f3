/*
 * Lists seven aggregation preferences; Total is 0, so it is the default.
 */
namespace Seq.Api.Model.Metrics {
    public enum MetricAggregationPreference {
        Total,
        Sum,
        BucketSum,
        Min,
        Mean,
        Max,
        Percentiles
    }
}
