using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Resolves @Properties['Name'] into a direct user-property lookup, so it matches the same
    /// way as writing Name on its own.
    /// </summary>
    internal class FlareExpressionPropertiesObjectAccessors : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Rewrite(FlareExpression actual) =>
            new FlareExpressionPropertiesObjectAccessors().Transform(actual);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            if (!ExpressionLanguage.IsSameOperator(lx.OperatorName, "ElementAt") || lx.Operands.Length != 2 || lx.IgnoreCase)
                return base.Transform(lx);

            // Only the built-in Properties object with a literal key qualifies; a computed key
            // keeps the ElementAt call to be evaluated at run time.
            if (lx.Operands[0] is not FlarePropertyExpression { IsBuiltIn: true, PropertyName: "Properties" } ||
                lx.Operands[1] is not FlareConstantExpression { ConstantValue: string name })
                return base.Transform(lx);

            return new FlarePropertyExpression(name, isBuiltIn: false);
        }
    }
}
