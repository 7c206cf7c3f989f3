using Seq.Data.Shared;

namespace Seq.Data.Metrics;

/// <summary>
/// A dimension to filter metrics on.
/// </summary>
public class DimensionFilter
{
    /// <summary>
    /// The dimension accessor to filter.
    /// </summary>
    public required string Accessor { get; set; }

    /// <summary>
    /// The operator to use when comparing the dimension value to the filter value.
    /// </summary>
    public DimensionFilterOperator Operator { get; set; }

    /// <summary>
    /// The reference value that the dimension value is compared to.
    /// </summary>
    public object? Value { get; set; }
}

/// <summary>
/// A metric to display on a dashboard or plot.
/// </summary>
public class PinnedMetric
{
    /// <summary>
    /// The dimension accessor to filter metrics on.
    /// </summary>
    public required string Accessor { get; set; }
    
    /// <summary>
    /// A optional human-readable name for the metric pin.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// The type of the metric.
    /// </summary>
    public required string Kind { get; set; }
    
    /// <summary>
    /// An optional description that applies to the pinned metric.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// The unit of the pinned metric, if set. This annotation is purely descriptive.
    /// </summary>
    public string? Unit { get; set; }

    /// <summary>
    /// Multiple expressions to be used when grouping the results of the metric query.
    /// </summary>
    public List<string> GroupKeyExpressions { get; set; } = [];

    /// <summary>
    /// A set of expected values for the group key expression. Along with the expression, this
    /// value uniquely identifies the associated data series.
    /// </summary>
    public List<object?> GroupKeyValues { get; set; } = [];

    /// <summary>
    /// An optional additional condition that applies to all columns in all charts when **grouping** a metric.
    /// This condition must be true for the point to be included on the chart (e.g. an "is null" condition
    /// means that "not applicable" points are never shown).
    /// </summary>
    public string? NonGroupingCondition { get; set; }

    /// <summary>
    /// If true, show the graph on a log scale.
    /// </summary>
    public bool UseLogarithmicScale { get; set; }

    /// <summary>
    /// If true, zero data points are shown.
    /// </summary>
    public bool ShowZero { get; set; } = true;

    /// <summary>
    /// Descriptive filters that convey display context for the metric. These filters are
    /// not used in query construction, but are informative for users.
    /// </summary>
    public List<DescriptiveFilter> DisplayExpressionFilters { get; set; } = [];

    /// <summary>
    /// Group key expressions that convey display context for the metric. These expressions are
    /// not used in query construction, but are informative for users.
    /// </summary>
    public List<string> DisplayGroupKeyExpressions { get; set; } = [];

    /// <summary>
    /// Dimension filters that convey display context for the metric. These filters are
    /// not used in query construction, but are informative for users.
    /// </summary>
    public List<DimensionFilter> DisplayDimensionFilters { get; set; } = [];

    /// <summary>
    /// Pinned metric aggregation preference for a particular metric.
    /// </summary>
    public MetricAggregationPreference? AggregationPreference { get; set; }
}
