/*
 * Applies the text-search meaning only in two places: a text literal that is the whole filter, and
 * a text literal that is a direct operand of a logical operator. Operands are transformed
 * bottom-up before the check. Text used as an argument to any other operator is left alone.
 */
using System.Linq;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionTextSemantics : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Analyze(FilterExpression expression)
        {
            // This effectively wraps unscoped text arguments in Contains() to properties Message and Exception.

            var rewriter = new FilterExpressionTextSemantics();
            var analyzed = rewriter.Transform(expression);

            var tx = analyzed as FilterTextExpression;
            if (tx != null)
                analyzed = DocumentContains(tx);

            return analyzed;
        }

        private static FilterExpression DocumentContains(FilterTextExpression tx)
        {
            var matchMessage = new FilterCallExpression("Contains", new FilterExpression[]
            {
                new FilterPropertyExpression("Message", isBuiltIn: true), tx,
            });

            var matchException = new FilterCallExpression("Contains", new FilterExpression[]
            {
                new FilterPropertyExpression("Exception", isBuiltIn: true), tx,
            });

            return new FilterCallExpression("Or", new FilterExpression[]
                { matchMessage, matchException,});
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            var ops = lx.Operands.Select(Transform).ToArray();
            // For example, in `"timeout" and @Level = 'Error'` the first operand is wrapped, while
            // `StartsWith(@Message, "timeout")` keeps its text as it is.
            if (FilterLanguage.LogicalOperators.Contains(lx.OperatorName))
            {
                ops = ops.Select(o =>
                {
                    var tx = o as FilterTextExpression;

                    return tx != null ? DocumentContains(tx) : o;
                }).ToArray();
            }
            return new FilterCallExpression(lx.OperatorName, ops);
        }
    }
}
