using System.Linq;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

/// <summary>
/// Rewrites comparisons against an ElementAt wildcard into the lambda-based core form, e.g.
/// <c>ElementAt(foo, ?) = x</c> becomes <c>Some(foo, |p0| p0 = x)</c>.
/// </summary>
class SeqExpressionWildcardComprehension : SeqExpressionIdentityTransformer
{
    int _nextParameter;

    public static SeqExpression Rewrite(SeqExpression expression)
    {
        return new SeqExpressionWildcardComprehension().Transform(expression);
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        if (!ExpressionLanguage.WildcardableComparisons.Contains(lx.OperatorName) || lx.Operands.Length == 0)
            return base.Transform(lx);

        // The wildcard is searched for in the first operand, then in the others; only the first
        // operand holding one is rewritten, and the rest of the call is revisited afterwards.
        var wildcardIndex = -1;
        SeqCallExpression? wildcard = null;
        for (var i = 0; i < lx.Operands.Length && wildcard == null; ++i)
        {
            wildcard = FindElementAtWildcard(lx.Operands[i]);
            if (wildcard != null)
                wildcardIndex = i;
        }

        if (wildcard == null)
            return base.Transform(lx);

        var parameter = new SeqParameterExpression("p" + _nextParameter++);
        var operands = lx.Operands.ToArray();
        operands[wildcardIndex] = SeqExpressionNodeReplacer.Replace(lx.Operands[wildcardIndex], wildcard, parameter);

        var lambda = new SeqLambdaExpression([parameter], new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, operands));
        var wildcardOperator = ExpressionLanguage.ToRuntimeWildcardOperator(((SeqWildcardExpression)wildcard.Operands[1]).Wildcard);
        return Transform(new SeqCallExpression(false, wildcardOperator, wildcard.Operands[0], lambda));
    }

    /// <summary>
    /// Finds the innermost ElementAt call with a wildcard index, without looking into lambdas, so
    /// wildcards already moved into a generated lambda are not found again.
    /// </summary>
    static SeqCallExpression? FindElementAtWildcard(SeqExpression expression)
    {
        if (expression is not SeqCallExpression call)
            return null;

        var inOperand = call.Operands.Select(FindElementAtWildcard).FirstOrDefault(e => e != null);
        if (inOperand != null)
            return inOperand;

        if (call.Operands is [_, SeqWildcardExpression] && ExpressionLanguage.IsSameOperator(call.OperatorName, ExpressionLanguage.OpElementAt))
            return call;

        return null;
    }
}
