/*
 * Holds the elapsed time in milliseconds as a double.
 */
namespace Seq.Api.Model.Shared {
    public class QueryExecutionStatisticsPart {
        public double ElapsedMilliseconds { get; set; }
    }
}
