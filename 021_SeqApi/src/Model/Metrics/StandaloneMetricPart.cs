/*
 * Wraps a metric with its group key expressions, a non-grouping condition, an optional aggregation
 * preference, display filters and display flags.
 */
using System.Collections.Generic;
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Metrics {
    public class StandaloneMetricPart {
        public MetricPart Metric { get; set; }

        /// <summary>
        /// All four lists start empty, while Metric stays null until it is set.
        /// </summary>
        public List<string> GroupKeyExpressions { get; set; } = new List<string>();

        public string NonGroupingCondition { get; set; }

        /// <summary>
        /// Null leaves the preference unset, which is distinct from Total, the enum's zero value.
        /// </summary>
        public MetricAggregationPreference? AggregationPreference { get; set; }

        public List<DimensionFilterPart> DisplayDimensionFilters { get; set; } = new List<DimensionFilterPart>();

        public List<DescriptiveFilterPart> DisplayExpressionFilters { get; set; } = new List<DescriptiveFilterPart>();

        public List<string> DisplayGroupKeyExpressions { get; set; } = new List<string>();

        public bool UseLogarithmicScale { get; set; }

        public bool ShowZero { get; set; }
    }
}
