/*
 * Replaces a count call whose only operand is the all-wildcard with a count call on a constant
 * true. The original operator name spelling is kept. Other calls, including count with any other
 * operands, go through the identity transformer.
 */
using Seq.Storage.Filters;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Analysis
{
    class CountAllAggregateRewriter : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression expression)
        {
            var tf = new CountAllAggregateRewriter();
            return tf.Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (FilterLanguage.IsSameOperator(lx.OperatorName, "count") &&
                lx.Operands.Length == 1 &&
                (lx.Operands[0] as FilterWildcardExpression)?.Wildcard == FilterWildcard.All)
            {
                return new FilterCallExpression(lx.OperatorName, new FilterExpression[] {ConstantTrue});
            }
            return base.Transform(lx);
        }

        /// <summary>
        /// A single instance is shared by every rewritten call.
        /// </summary>
        static readonly FilterExpression ConstantTrue = new FilterConstantExpression(true);
    }
}
