/*
 * Reports whether a zero-argument, case-sensitive Now() call occurs anywhere in an expression
 * tree. Each node kind is visited with a boolean result. Leaves (constants, properties, text,
 * parameters, variables and wildcards) answer false. Composite nodes answer true as soon as any
 * child does: call operands, lambda bodies, block bodies and binding values, array elements, and
 * object member keys and values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.RangeConstraints;

internal class SeqExpressionNowCallSearch : SeqExpressionTransformer<bool>
{
    public static bool ContainsNowCall(SeqExpression fx)
    {
        return new SeqExpressionNowCallSearch().Transform(fx);
    }

    protected override bool Transform(SeqCallExpression lx)
    {
        // A call named "Now" that has operands or ignores case is not a match. Its operands are
        // still searched by the line below.
        if (lx.OperatorName.IsSameOperator("Now") && lx.Operands.Length == 0 && !lx.IgnoreCase)
        {
            return true;
        }

        // Any short-circuits, so the search stops at the first operand that contains a match.
        return lx.Operands.Any(Transform);
    }

    protected override bool Transform(SeqConstantExpression cx)
    {
        return false;
    }

    protected override bool Transform(SeqPropertyExpression px)
    {
        return false;
    }

    protected override bool Transform(SeqTextExpression tx)
    {
        return false;
    }

    protected override bool Transform(SeqLambdaExpression lmx)
    {
        return Transform(lmx.Body);
    }

    protected override bool Transform(SeqBlockExpression block)
    {
        // The body is checked before the binding values. Either one containing Now() is enough.
        return Transform(block.Body) || block.Bindings.Any(b => Transform(b.Value));
    }

    protected override bool Transform(SeqParameterExpression prx)
    {
        return false;
    }

    protected override bool Transform(SeqVariableExpression variable)
    {
        return false;
    }

    protected override bool Transform(SeqWildcardExpression wx)
    {
        return false;
    }

    protected override bool Transform(SeqArrayExpression ax)
    {
        return ax.Elements.Any(Transform);
    }

    protected override bool Transform(SeqObjectExpression ox)
    {
        // Keys are searched as well as values, because a member key is itself an expression here.
        return ox.Members.Any(kv => Transform(kv.Key) || Transform(kv.Value));
    }
}
