/*
 * Lists three dimension filter operators; Include is 0, so it is the default.
 */
namespace Seq.Api.Model.Metrics {
    public enum DimensionFilterOperator {
        Include,
        Exclude,
        Has
    }
}
