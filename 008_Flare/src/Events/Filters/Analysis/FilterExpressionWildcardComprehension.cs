/*
 * Expands ElementAt(..., _) wildcards inside comparisons into calls of a runtime wildcard operator
 * taking the collection and a one-parameter lambda. FilterExpressionWildcardSearch locates the
 * wildcard, FilterExpressionNodeReplacer swaps it for a fresh parameter, and every other node goes
 * to base handling.
 */
using Flare.Events.Filters.Expressions;
namespace Flare.Events.Filters.Analysis
{
	// rewrites comparisons against an ElementAt wildcard into a lambda-based
	// core form, e.g. ElementAt(foo, _) == x ==> wildcard operator(foo, p0 => p0 == x)
	internal class FilterExpressionWildcardComprehension : FilterExpressionIdentityTransformer
	{
		/// <summary>
		/// Numbers lambda parameters p0, p1 and so on; Expand creates a new instance, so numbering
		/// restarts for each root.
		/// </summary>
		private int _nextParameter;

		public static FilterExpression Expand(FilterExpression root)
		{
			var transformer = new FilterExpressionWildcardComprehension();
			return transformer.Transform(root);
		}

		protected override FilterExpression Transform(FilterCallExpression lx)
		{
			// Only two-operand calls to a wildcard comparator are rewritten.
			if (!(FilterLanguage.WildcardComparators.Contains(lx.OperatorName)) || lx.Operands.Length != 2)
			{
				return base.Transform(lx);
			}
            var wildcardOnFirstOperand = FilterExpressionWildcardSearch.FindElementAtWildcard(lx.Operands[0]);
            var wildcardOnSecondOperand = FilterExpressionWildcardSearch.FindElementAtWildcard(lx.Operands[1]);

			// A wildcard on both sides or on neither is left to base handling.
			if (wildcardOnFirstOperand != null && wildcardOnSecondOperand != null || wildcardOnFirstOperand == null && wildcardOnSecondOperand == null)
			{
				return base.Transform(lx);
			}
			// Example: for x < ElementAt(items, _).size the haystack is the second operand and the
			// needle x, and the result keeps x first: wildcard operator(items, p0 => x < p0.size).
			var haystack = wildcardOnFirstOperand != null ? lx.Operands[0] : lx.Operands[1];
			var needle = wildcardOnFirstOperand != null ? lx.Operands[1] : lx.Operands[0];
			var wildcard = wildcardOnFirstOperand ?? wildcardOnSecondOperand;
			var parameterX = new FilterParameterExpression("p" + (_nextParameter++));
			var parameterizedExpression = FilterExpressionNodeReplacer.Replace(haystack, wildcard, parameterX);
			var wildcardHaystack = wildcard.Operands[0];
			// The wildcard symbol picks the runtime operator name.
			var wc = ((FilterWildcardExpression)wildcard.Operands[1]).Wildcard;
			var operands = wildcardOnFirstOperand != null ? new[] { parameterizedExpression, needle } : new[] { needle, parameterizedExpression };
			var innerCall = new FilterCallExpression(lx.OperatorName, operands);
			var lambda = new FilterLambdaExpression(new[] { parameterX }, innerCall);
			var outerOperands = new FilterExpression[] { wildcardHaystack, lambda };
			var wildcardOperatorName = FilterLanguage.ToRuntimeWildcardOperator(wc);
			var outerCall = new FilterCallExpression(wildcardOperatorName, outerOperands);
			// The rebuilt call goes through Transform again, so a wildcard left in its operands
			// can be expanded with the next parameter name.
			return Transform(outerCall);
		}
	}
}
