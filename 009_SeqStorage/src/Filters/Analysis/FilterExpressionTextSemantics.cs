/*
 * Gives bare text terms a meaning as a search over Message or Exception. The tree is rebuilt
 * bottom-up. A text node that is the whole expression, or a direct operand of a logical operator,
 * becomes `Or(Contains(Message, t), Contains(Exception, t))`. Text in any other position is kept
 * as is.
 */
using System.Linq;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionTextSemantics : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Analyze(FilterExpression expression)
        {
            var transformer = new FilterExpressionTextSemantics();
            var result = transformer.Transform(expression);
            var text = result as FilterTextExpression;
            if (text != null)
                result = DocumentContains(text);
            return result;
        }

        static FilterExpression DocumentContains(FilterTextExpression tx)
        {
            var onMessage = new FilterCallExpression("Contains",
                new FilterPropertyExpression("Message", true), tx);
            var onExceptions = new FilterCallExpression("Contains",
                new FilterPropertyExpression("Exception", true), tx);
            return new FilterCallExpression("Or", onMessage, onExceptions);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            // Operands are transformed first, so nested logical operators are expanded before this
            // level. A new call node is built even when nothing changed.
            var operands = lx.Operands.Select(Transform).ToArray();

            // Only logical operators expand text. For example, `And("foo", X)` becomes
            // `And(Or(Contains(Message,"foo"), Contains(Exception,"foo")), X)`, while `Equal(@A,
            // "foo")` keeps its text operand.
            if (FilterLanguage.LogicalOperators.Contains(lx.OperatorName))
            {
                operands = operands.Select(o =>
                {
                    var text = o as FilterTextExpression;
                    if (text != null)
                        return DocumentContains(text);

                    return o;
                }).ToArray();
            }

            return new FilterCallExpression(lx.OperatorName, operands);
        }
    }
}
