/*
 * Lists four data sources; Stream is 0, so an unset non-nullable field reads as Stream.
 */
namespace Seq.Api.Model.Shared {
    public enum DataSource {
        Stream,
        Series,
        Sequence,
        Data
    }
}
