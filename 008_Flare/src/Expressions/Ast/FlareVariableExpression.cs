/*
 * Variable node; equivalence uses the exact, case-sensitive name. The compiler resolves it through
 * the same scope chain as lambda parameters.
 */
namespace Flare.Expressions.Ast
{
    /// <summary>
    /// A <c>$variable</c>, bound outside the expression.
    /// </summary>
    public class FlareVariableExpression : FlareExpression
    {
        public FlareVariableExpression(string variableName) => VariableName = variableName;

        public string VariableName { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareVariableExpression vx && vx.VariableName == VariableName;
    }
}
