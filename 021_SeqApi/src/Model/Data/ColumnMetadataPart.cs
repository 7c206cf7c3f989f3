/*
 * Holds an interval in ticks and an optional bucket error parameter, both as decimals.
 */
namespace Seq.Api.Model.Data {
    public class ColumnMetadataPart {
        public decimal IntervalTicks { get; set; }

        public decimal? BucketErrorParameter { get; set; }
    }
}
