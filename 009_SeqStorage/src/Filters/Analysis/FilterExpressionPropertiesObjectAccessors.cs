/*
 * Replaces ElementAt calls that index the built-in Properties object with literal text, such as
 * Properties['Name'], by a direct reference to the property Name. Any other call is rebuilt by the
 * identity transformer.
 */
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionPropertiesObjectAccessors : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression actual)
        {
            return new FilterExpressionPropertiesObjectAccessors().Transform(actual);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (!FilterLanguage.IsSameOperator(lx.OperatorName, "ElementAt") || lx.Operands.Length != 2)
                return base.Transform(lx);

            // Positions are fixed: the property must be the first operand and the key the second.
            var px = lx.Operands[0] as FilterPropertyExpression;
            var tx = lx.Operands[1] as FilterTextExpression;

            if (px == null || tx == null || !px.IsBuiltIn || px.PropertyName != "Properties")
                return base.Transform(lx);

            // A regular expression does not name a single property, so those lookups are left as
            // calls.
            if (tx.Matching == FilterTextMatching.RegularExpression ||
                tx.Matching == FilterTextMatching.RegularExpressionInsensitive)
                return base.Transform(lx);

            return new FilterPropertyExpression(tx.Text);
        }
    }
}
