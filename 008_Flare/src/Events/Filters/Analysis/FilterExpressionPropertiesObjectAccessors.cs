/*
 * Replaces `ElementAt(@Properties, name)` indexing with direct access to the user-defined property
 * of that name, when the name is a literal. Everything else is left to the identity transformer.
 */
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionPropertiesObjectAccessors : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression actual)
        {
            var rewriter = new FilterExpressionPropertiesObjectAccessors();
            return rewriter.Transform(actual);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (false == FilterLanguage.IsSameOperator(lx.OperatorName, "ElementAt") ||
                lx.Operands.Length != 2)
                return base.Transform(lx);

            // The built-in Properties object must be the first operand; for example
            // `@Properties['Order']` becomes property `Order` with isBuiltIn false.
            var px = lx.Operands[0] as FilterPropertyExpression;
            string parameter;
            if (px == null || false == px.IsBuiltIn || px.PropertyName != "Properties" ||
                false == TryGetEquivalentStringLiteral(lx.Operands[1], out parameter))
                return base.Transform(lx);

            return new FilterPropertyExpression(parameter, isBuiltIn: false);
        }

        /// <summary>
        /// Accepts a string constant, or a text literal whose matching is Exact or Insensitive.
        /// Regular-expression text yields false, so such an index stays an ElementAt call.
        /// </summary>
        private static bool TryGetEquivalentStringLiteral(FilterExpression expression, out string literal)
        {
            var cx = expression as FilterConstantExpression;
            if (cx != null && cx.ConstantValue is string)
            {
                literal = (string) cx.ConstantValue;
                return true;
            }

            var tx = expression as FilterTextExpression;
            if (tx != null && (tx.Matching == FilterTextMatching.Insensitive || tx.Matching == FilterTextMatching.Exact))
            {
                literal = tx.Text;
                return true;
            }

            literal = null;
            return false;
        }
    }
}
