/*
 * Replaces a one-operand ToEventType call whose operand is a literal with the decimal
 * EventTypeHash of that text, so the hash is computed once during rewriting. Other calls, and
 * ToEventType with a non-literal operand, go through the base transform.
 */
using Flare.Expressions.Ast;
using Flare.Semantics;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Folds ToEventType('template') into the numeric event type hash at rewrite time.
    /// </summary>
    internal class FlareExpressionToEventTypeEvaluator : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Evaluate(FlareExpression actual) =>
            new FlareExpressionToEventTypeEvaluator().Transform(actual);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            if (!ExpressionLanguage.IsSameOperator(lx.OperatorName, "ToEventType") || lx.Operands.Length != 1)
                return base.Transform(lx);

            // Strings and the three non-regex text kinds count as literals. Regex text and any
            // other node yield null and are not folded.
            var template = lx.Operands[0] switch
            {
                FlareConstantExpression { ConstantValue: string s } => s,
                FlareTextExpression { Matching: FlareTextMatching.ExactTerm or FlareTextMatching.ExactPhrase or FlareTextMatching.Insensitive } tx => tx.Text,
                _ => null
            };

            if (template == null)
                return base.Transform(lx);

            return new FlareConstantExpression((decimal)EventTypeHash.CalculateFrom(template));
        }
    }
}
