/*
 * Holds a strict expression string, a matched-as-text flag and the reason for that match.
 */
namespace Seq.Api.Model.Expressions {
    public class ExpressionPart {
        public string StrictExpression { get; set; }

        public bool MatchedAsText { get; set; }

        public string ReasonIfMatchedAsText { get; set; }
    }
}
