/*
 * A node of a binary expression tree, with its kind, a signal id and left and right subtrees.
 */
namespace Seq.Api.Model.Signals {
    public class SignalExpressionPart {
        public SignalExpressionKind Kind { get; set; }

        public string SignalId { get; set; }

        public SignalExpressionPart Left { get; set; }

        public SignalExpressionPart Right { get; set; }
    }
}
