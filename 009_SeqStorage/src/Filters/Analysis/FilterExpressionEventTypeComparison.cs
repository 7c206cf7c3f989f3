/*
 * Rewrites comparisons between the built-in EventType property and a numeric constant into
 * hash-match expressions, so `EventType = 5` becomes a hash test for 5 and `EventType <> 5`
 * becomes Not of that test. Any other call, or a comparison that fails a check, is rebuilt by the
 * identity transformer with its operands passed through Transform.
 */
using System.Linq;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionEventTypeComparison : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression actual)
        {
            return new FilterExpressionEventTypeComparison().Transform(actual);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if ((!FilterLanguage.IsSameOperator(lx.OperatorName, "Equal") && !FilterLanguage.IsSameOperator(lx.OperatorName, "NotEqual")) || lx.Operands.Length != 2)
                return base.Transform(lx);

            // OfType finds each operand by kind, so the constant may sit on either side of the
            // comparison.
            var cx = lx.Operands.OfType<FilterConstantExpression>().FirstOrDefault();
            var px = lx.Operands.OfType<FilterPropertyExpression>().FirstOrDefault();

            if (cx == null || px == null || !px.IsBuiltIn || px.PropertyName != "EventType" || !(cx.ConstantValue is decimal))
                return base.Transform(lx);

            var d = (decimal) cx.ConstantValue;
            // The range check keeps the cast to uint from overflowing; negatives or values above
            // uint.MaxValue stay plain comparisons.
            if (d < 0 || d > uint.MaxValue)
                return base.Transform(lx);

            var hx = new FilterHashExpression((uint) d);

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "Equal"))
                return hx;

            return new FilterCallExpression("Not", hx);
        }
    }
}
