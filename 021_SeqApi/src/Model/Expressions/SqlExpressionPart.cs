/*
 * Wraps a single expression string.
 */
namespace Seq.Api.Model.Expressions {
    public class SqlExpressionPart {
        public string Expression { get; set; }
    }
}
