/*
 * Expands a comparison over `ElementAt(seq, wildcard)` into a runtime wildcard operator that
 * applies a lambda over the collection's elements. For example, `Equal(ElementAt(@Items, ?).Name,
 * 'x')` becomes `W(@Items, p0 => Equal(p0.Name, 'x'))`, where W is the operator that
 * ToRuntimeWildcardOperator gives for that wildcard. The result is transformed again, so further
 * wildcards are expanded as well.
 */
using System.Linq;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionWildcardComprehension : FilterExpressionIdentityTransformer
    {
        /// <summary>
        /// Each instance numbers its lambda parameters p0, p1 and so on, so nested expansions do
        /// not reuse a name.
        /// </summary>
        int _nextParameter;

        public static FilterExpression Expand(FilterExpression root)
        {
            var process = new FilterExpressionWildcardComprehension();
            return process.Transform(root);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (!FilterLanguage.WildcardComparators.Contains(lx.OperatorName) || lx.Operands.Length != 2)
                return base.Transform(lx);

            var elementAtInLeft = FilterExpressionWildcardSearch.FindElementAtWildcard(lx.Operands[0]);
            var elementAtInRight = FilterExpressionWildcardSearch.FindElementAtWildcard(lx.Operands[1]);

            // Exactly one side must contain a wildcard element access. If both sides do, or
            // neither does, the call is not expanded here.
            if ((elementAtInLeft != null && elementAtInRight != null) || (elementAtInLeft == null && elementAtInRight == null))
                return base.Transform(lx);

            var sequence = elementAtInLeft != null ? lx.Operands[0] : lx.Operands[1];
            var constant = elementAtInLeft != null ? lx.Operands[1] : lx.Operands[0];

            var elementAt = elementAtInLeft ?? elementAtInRight;
            var p = new FilterParameterExpression("p" + (_nextParameter++));
            // Only the first wildcard ElementAt that the search finds is replaced, matched by
            // reference, and any others stay for later passes.
            var rewrittenLambdaBody = FilterExpressionNodeReplacer.Replace(sequence, elementAt, p);

            // The collection that ElementAt indexes becomes the wildcard operator's first operand.
            var lhs = elementAt.Operands[0];
            var cmp = ((FilterWildcardExpression)elementAt.Operands[1]).Wildcard;

            // The comparison keeps its original operand order inside the lambda body.
            var rhsOperands = elementAtInLeft != null ?
                new[] { rewrittenLambdaBody, constant } :
                new[] { constant, rewrittenLambdaBody };

            var rhs = new FilterCallExpression(lx.OperatorName, rhsOperands);
            var rhsLambda = new FilterLambdaExpression(new[] { p }, rhs);
            var composed = new FilterCallExpression(FilterLanguage.ToRuntimeWildcardOperator(cmp), lhs, rhsLambda);
            // Re-dispatching handles wildcards that remain in lhs or in the lambda body. Each pass
            // consumes one wildcard ElementAt node.
            return Transform(composed);
        }
    }
}
