/*
 * Lists the status values for a result set; Other is 0, so it is the default.
 */
namespace Seq.Api.Model.Events {
    public enum ResultSetStatus {
        Other,
        MoreResults,
        NoMoreResults,
        Finished,
        MoreResultsAvailable,
        TimedOut
    }
}
