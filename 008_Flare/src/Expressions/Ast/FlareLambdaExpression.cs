/*
 * Lambda node that stores its parameters and body as given. Equivalence compares parameters by
 * name, in order, and then compares the bodies.
 */
namespace Flare.Expressions.Ast
{
    public class FlareLambdaExpression : FlareExpression
    {
        public FlareLambdaExpression(FlareParameterExpression[] parameters, FlareExpression body)
        {
            Parameters = parameters;
            Body = body;
        }

        public FlareParameterExpression[] Parameters { get; }
        public FlareExpression Body { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareLambdaExpression lmx && AreEquivalent(lmx.Parameters, Parameters) && lmx.Body.IsEquivalent(Body);
    }
}
