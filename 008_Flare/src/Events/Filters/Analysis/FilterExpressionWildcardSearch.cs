/*
 * Returns the ElementAt call whose second operand is a wildcard, taking the first one met in a
 * depth-first, left-to-right walk, or null when there is none. A call's operands are searched
 * before the call itself, so in ElementAt(ElementAt(a, _), _) the inner call is returned. Only
 * call operands and subproperty receivers are descended into; lambdas, arrays and leaf nodes yield
 * null, so nothing inside a lambda body is found.
 */
using System.Linq;
using Flare.Events.Filters.Expressions;
namespace Flare.Events.Filters.Analysis
{
	// find occurrences of an ElementAt call with a wildcard second operand
	internal class FilterExpressionWildcardSearch : FilterExpressionTransformer<FilterCallExpression>
	{
		public static FilterCallExpression FindElementAtWildcard(FilterExpression fx)
		{
			var transformer = new FilterExpressionWildcardSearch();
			return transformer.Transform(fx);
		}

		protected override FilterCallExpression Transform(FilterCallExpression lx)
		{
            var eqOperand = lx.Operands.Select(Transform).FirstOrDefault(e => e != null);
			if (eqOperand != null)
			{
				return eqOperand;
			}
			// A call that is not a two-operand ElementAt and has no match in its operands yields
			// null.
			if (!FilterLanguage.IsSameOperator(lx.OperatorName, "ElementAt") || lx.Operands.Length != 2)
			{
				return null;
			}
			if (lx.Operands[1] is FilterWildcardExpression)
            {
				return lx; // matched self
			}
            return Transform(lx.Operands[0]);
		}

		protected override FilterCallExpression Transform(FilterConstantExpression cx)
		{
			return null;
		}

		protected override FilterCallExpression Transform(FilterHashExpression hx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterPropertyExpression px)
		{
			return null;
		}

		protected override FilterCallExpression Transform(FilterSubpropertyExpression spx)
		{
			// Lets a member access such as ElementAt(items, _).name be found through its receiver.
			return Transform(spx.Receiver);
		}

		protected override FilterCallExpression Transform(FilterTextExpression tx)
		{
			return null;
		}

		protected override FilterCallExpression Transform(FilterLambdaExpression lmx)
		{
			return null;
		}

		protected override FilterCallExpression Transform(FilterParameterExpression prx)
		{
			return null;
		}

		protected override FilterCallExpression Transform(FilterWildcardExpression wx)
		{
			return null;
		}

		protected override FilterCallExpression Transform(FilterArrayExpression ax)
		{
			return null;
		}
	}
}
