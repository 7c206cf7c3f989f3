using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// An equality against a constant string, number or boolean needs no structural comparison,
    /// so it runs as the scalar form of the operator.
    /// </summary>
    internal class FlareExpressionScalarEqualityOptimizer : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Optimize(FlareExpression expression) =>
            new FlareExpressionScalarEqualityOptimizer().Transform(expression);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            var call = (FlareCallExpression)base.Transform(lx);
            if (call.IgnoreCase || call.Operands.Length != 2 ||
                !(ExpressionLanguage.IsSameOperator(call.OperatorName, "Equal") || ExpressionLanguage.IsSameOperator(call.OperatorName, "NotEqual")) ||
                !(IsScalarConstant(call.Operands[0]) || IsScalarConstant(call.Operands[1])))
                return call;

            return new FlareCallExpression(ExpressionLanguage.ToRuntimeScalar(call.OperatorName), call.Operands);
        }

        private static bool IsScalarConstant(FlareExpression expression) =>
            expression is FlareConstantExpression { ConstantValue: string or decimal or bool };
    }
}
