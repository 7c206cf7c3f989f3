/*
 * Rebuilds a filter expression tree bottom-up, giving every node a numeric cost and placing the
 * cheaper operand first in each two-operand And or Or. Each Transform override returns a
 * FilterExpressionCosting that pairs the rebuilt node with its cost. Parents add their children's
 * costs to their own, so a subtree costs more the more nodes it holds. Reorder runs the walk and
 * keeps only the rebuilt expression.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Costing
{
    /// <summary>
    /// Puts the cheaper operand of each And and Or first, so the evaluation that stops early more
    /// often skips the dearer one. Costs add up over the nodes; text searches and regular
    /// expressions cost more than comparisons.
    /// </summary>
    class FilterExpressionCostReordering : FilterExpressionTransformer<FilterExpressionCosting>
    {
        public static FilterExpression Reorder(FilterExpression expression)
        {
            return new FilterExpressionCostReordering().Transform(expression).Expression;
        }

        protected override FilterExpressionCosting Transform(FilterCallExpression lx)
        {
            // Operands are costed first so the parent can sort and sum them.
            var operands = lx.Operands.Select(Transform).ToArray();

            // An And or Or with any other operand count falls through to the general case and
            // keeps its written order.
            if ((FilterLanguage.IsSameOperator(lx.OperatorName, "And") || FilterLanguage.IsSameOperator(lx.OperatorName, "Or")) && operands.Length == 2)
            {
                // OrderBy is stable, so equal costs keep their written order. For example,
                // And(Contains(A, "x"), @Level == "e") costs 2.6 on the left and 1.2 on the right,
                // so the comparison moves first and the And costs 3.9.
                var ordered = operands.OrderBy(o => o.Costing).ToArray();
                return new FilterExpressionCosting(
                    new FilterCallExpression(lx.OperatorName, ordered.Select(o => o.Expression).ToArray()),
                    ordered.Sum(o => o.Costing) + 0.1,
                    lx.OperatorName,
                    ordered);
            }

            // Calls whose names end in Pattern cost 10, Contains or names ending in IgnoreCase
            // cost 2, and others cost 1. The suffix tests are case-sensitive, while the Contains
            // test is not.
            var own = lx.OperatorName.EndsWith("Pattern") ? 10 :
                      FilterLanguage.IsSameOperator(lx.OperatorName, "Contains") || lx.OperatorName.EndsWith("IgnoreCase") ? 2 :
                      1;

            return new FilterExpressionCosting(
                new FilterCallExpression(lx.OperatorName, operands.Select(o => o.Expression).ToArray()),
                own + operands.Sum(o => o.Costing));
        }

        protected override FilterExpressionCosting Transform(FilterConstantExpression cx)
        {
            return new FilterExpressionCosting(cx, cx.ConstantValue is Regex ? 10 : 0.1);
        }

        protected override FilterExpressionCosting Transform(FilterHashExpression hx)
        {
            return new FilterExpressionCosting(hx, 0.1);
        }

        protected override FilterExpressionCosting Transform(FilterPropertyExpression px)
        {
            return new FilterExpressionCosting(px, px.IsBuiltIn ? 0.1 : 0.5);
        }

        protected override FilterExpressionCosting Transform(FilterSubpropertyExpression spx)
        {
            var receiver = Transform(spx.Receiver);
            // Each step adds 0.5, so a user property A costs 0.5 and A.B costs 1.
            return new FilterExpressionCosting(new FilterSubpropertyExpression(spx.PropertyName, receiver.Expression), receiver.Costing + 0.5);
        }

        protected override FilterExpressionCosting Transform(FilterTextExpression tx)
        {
            return new FilterExpressionCosting(tx, 0.1);
        }

        protected override FilterExpressionCosting Transform(FilterLambdaExpression lmx)
        {
            var body = Transform(lmx.Body);
            // The body's cost is scaled by ten: a body Equal(x, 1) costs 1 + 0.1 + 0.1 = 1.2, so
            // the lambda costs 12.
            return new FilterExpressionCosting(new FilterLambdaExpression(lmx.Parameters, body.Expression), body.Costing * 10);
        }

        protected override FilterExpressionCosting Transform(FilterParameterExpression prx)
        {
            return new FilterExpressionCosting(prx, 0.1);
        }

        protected override FilterExpressionCosting Transform(FilterWildcardExpression wx)
        {
            return new FilterExpressionCosting(wx, 0.1);
        }
    }
}
