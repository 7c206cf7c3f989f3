/*
 * Removes redundant "true" terms from conjunctions. Each two-operand, case-sensitive "And" has its
 * operands simplified first. If either result is the constant true, the node collapses to the
 * other operand. Every other node is rebuilt unchanged by the identity transformer base.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.RangeConstraints;

internal class SeqExpressionBooleanConstantTermEliminator : SeqExpressionIdentityTransformer
{
    public static SeqExpression Simplify(SeqExpression expression)
    {
        return new SeqExpressionBooleanConstantTermEliminator().Transform(expression);
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // Only binary, case-sensitive "And" calls are rewritten. Any other call, including an
        // "And" with a different operand count, takes the base path.
        if (!lx.OperatorName.IsSameOperator("And") || lx.Operands.Length != 2 || lx.IgnoreCase)
        {
            return base.Transform(lx);
        }

        // Operands are simplified before the checks so nested terms can collapse too. For example,
        // And(true, And(x, true)) becomes And(true, x), which then becomes x.
        var operands = lx.Operands.Select(Transform).ToArray();

        if (operands[0] is SeqConstantExpression {ConstantValue: true})
        {
            // When both operands are true, this returns the second one, so the result is still the
            // constant true.
            return operands[1];
        }

        if (operands[1] is SeqConstantExpression {ConstantValue: true})
        {
            return operands[0];
        }

        return new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, operands);
    }
}
