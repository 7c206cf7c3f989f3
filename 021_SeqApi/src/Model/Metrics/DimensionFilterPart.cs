/*
 * Holds an accessor string, an operator and an untyped value.
 */
namespace Seq.Api.Model.Metrics {
    public class DimensionFilterPart {
        public string Accessor { get; set; }

        public DimensionFilterOperator Operator { get; set; }

        public object Value { get; set; }
    }
}
