/*
 * Describes a metric with a name, kind, accessor, condition, description and unit as strings, plus
 * an untyped group key list that starts null.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Metrics {
    public class MetricPart {
        public string Name { get; set; }

        public string Kind { get; set; }

        public string Accessor { get; set; }

        public string Condition { get; set; }

        public List<object> GroupKey { get; set; }

        public string Description { get; set; }

        public string Unit { get; set; }
    }
}
