/*
 * Turns comparisons of the built-in EventType property with a numeric constant into hash-match
 * nodes. `Equal` becomes a FilterHashExpression, and `NotEqual` becomes `Not` around one. Every
 * other node is rebuilt through the identity transformer. Only a decimal constant is recognised,
 * so a `ToEventType(...)` call must already be folded to a constant for this pass to apply.
 */
using System;
using System.Linq;
using Flare.Events.Filters.Expressions;
using Flare.Events.Semantics;
using Serilog;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionEventTypeComparison : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression actual)
        {
            var rewriter = new FilterExpressionEventTypeComparison();
            return rewriter.Transform(actual);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if ((false == FilterLanguage.IsSameOperator(lx.OperatorName, "Equal") &&
                false == FilterLanguage.IsSameOperator(lx.OperatorName, "NotEqual")) ||
                lx.Operands.Length != 2)
                return base.Transform(lx);

            // Operands are found by type, so operand order does not matter: `5 = @EventType` and
            // `@EventType = 5` both match.
            var cx = lx.Operands.OfType<FilterConstantExpression>().FirstOrDefault();
            var px = lx.Operands.OfType<FilterPropertyExpression>().FirstOrDefault();
            if (cx == null || px == null || false == px.IsBuiltIn || px.PropertyName != "EventType" ||
                !(cx.ConstantValue is decimal))
                return base.Transform(lx);

            var constant = (decimal) cx.ConstantValue;
            // Only values in the UInt32 range are converted; -1 or 5000000000 leave the comparison
            // as written.
            if (constant < 0 || constant > uint.MaxValue)
                return base.Transform(lx);

            var hx = new FilterHashExpression((UInt32) constant);
            if (FilterLanguage.IsSameOperator(lx.OperatorName, "Equal"))
                return hx;

            return new FilterCallExpression("Not", new FilterExpression[] {hx});
        }
    }
}
