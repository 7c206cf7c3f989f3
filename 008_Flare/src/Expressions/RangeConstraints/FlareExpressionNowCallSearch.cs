/*
 * Reports whether a Flare expression tree contains a zero-operand "Now" call anywhere. It walks
 * every node kind and combines child results with short-circuiting "or". Leaf kinds answer false,
 * and container kinds recurse into their children.
 */
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using System.Linq;

namespace Flare.Expressions.RangeConstraints
{
    // Performs a DFS of a flare expression, returning true if any call to
    // the "Now" function is in there; returns false otherwise.
    internal class FlareExpressionNowCallSearch : FlareExpressionTransformer<bool>
    {
        public static bool ContainsNowCall(FlareExpression fx)
        {
            return new FlareExpressionNowCallSearch().Transform(fx);
        }

        protected override bool Transform(FlareCallExpression lx)
        {
            // A match needs all three conditions: the operator equals "Now" under the language's
            // operator comparison, there are no operands, and the call is not flagged IgnoreCase;
            // a "Now" call failing any of them still has its operands searched.
            if (ExpressionLanguage.IsSameOperator(lx.OperatorName, "Now") &&
                lx.Operands.Length == 0 &&
                !lx.IgnoreCase)
            {
                return true;
            }
            else
            {
                // Any stops at the first operand that yields true, so a call such as Add(Now, 1)
                // returns true without visiting its second operand.
                return lx.Operands.Any(Transform);
            }
        }

        protected override bool Transform(FlareConstantExpression cx)
        {
            return false;
        }

        protected override bool Transform(FlarePropertyExpression px)
        {
            return false;
        }

        protected override bool Transform(FlareTextExpression tx)
        {
            return false;
        }

        protected override bool Transform(FlareLambdaExpression lmx)
        {
            return Transform(lmx.Body);
        }

        protected override bool Transform(FlareBlockExpression block)
        {
            // The body is searched before the bindings, and for each binding only its Value is
            // searched.
            return Transform(block.Body) ||
                block.Bindings.Any(b => Transform(b.Value));
        }

        protected override bool Transform(FlareParameterExpression prx)
        {
            return false;
        }

        protected override bool Transform(FlareVariableExpression variable)
        {
            return false;
        }

        protected override bool Transform(FlareWildcardExpression wx)
        {
            return false;
        }

        protected override bool Transform(FlareArrayExpression ax)
        {
            return ax.Elements.Any(Transform);
        }

        protected override bool Transform(FlareObjectExpression ox)
        {
            return ox.Members.Any(kv => Transform(kv.Key) || Transform(kv.Value));
        }
    }
}
