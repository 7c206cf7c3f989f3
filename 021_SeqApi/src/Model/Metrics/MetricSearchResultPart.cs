/*
 * Holds a metric list and a non-grouping condition string, both null until set.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Metrics {
    public class MetricSearchResultPart {
        public List<MetricPart> Metrics { get; set; }

        public string NonGroupingCondition { get; set; }
    }
}
