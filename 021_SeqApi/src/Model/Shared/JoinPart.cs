/*
 * Holds a join kind, a set-function call string and an alias.
 */
namespace Seq.Api.Model.Shared {
    public class JoinPart {
        public JoinKind Kind { get; set; }

        public string SetFunctionCall { get; set; }

        public string Alias { get; set; }
    }
}
