namespace Flare.Expressions.Ast
{
    /// <summary>
    /// A reference to a lambda parameter, such as <c>x</c> in <c>x =&gt; x &gt; 2</c>.
    /// </summary>
    public class FlareParameterExpression : FlareExpression
    {
        public FlareParameterExpression(string parameterName) => ParameterName = parameterName;

        public string ParameterName { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareParameterExpression prx && prx.ParameterName == ParameterName;
    }
}
