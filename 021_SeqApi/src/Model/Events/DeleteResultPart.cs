/*
 * Holds the number of deleted events as a long.
 */
namespace Seq.Api.Model.Events {
    public class DeleteResultPart {
        public long DeletedEventCount { get; set; }
    }
}
