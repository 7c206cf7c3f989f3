/*
 * Holds a dimension's name and its accessor string.
 */
namespace Seq.Api.Model.Metrics {
    public class MetricDimensionPart {
        public string Name { get; set; }

        public string Accessor { get; set; }
    }
}
