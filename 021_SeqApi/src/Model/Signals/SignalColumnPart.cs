/*
 * Wraps a single expression string for a signal column.
 */
namespace Seq.Api.Model.Signals {
    public class SignalColumnPart {
        public string Expression { get; set; }
    }
}
