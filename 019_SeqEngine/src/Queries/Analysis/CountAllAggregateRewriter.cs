namespace Seq.Engine.Queries.Analysis;

using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

class CountAllAggregateRewriter : SeqExpressionIdentityTransformer
{
    // Preconstructed as there may be many instances
    // in complex queries.
    public static readonly object ConstantTrueValue = true;
    static readonly SeqConstantExpression ConstantTrue = new(ConstantTrueValue);

    /// <summary>
    /// Returns a rewritten tree. Only count calls whose single operand is the every-wildcard are
    /// changed.
    /// </summary>
    public static SeqExpression Rewrite(SeqExpression expression)
    {
        return new CountAllAggregateRewriter().Transform(expression);
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // `count(*)` becomes `count(true)` because the `*` is determined not to be a value till runtime otherwise.
        if (ExpressionLanguage.IsSameOperator(lx.OperatorName, "count") &&
            lx.Operands.Length == 1 &&
            lx.Operands[0] is SeqWildcardExpression { Wildcard: SeqExpressionWildcard.Every })
        {
            // Keeps the original operator name and case sensitivity, so later operator matching
            // behaves as it did before the rewrite.
            return new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, ConstantTrue);
        }

        // Everything else goes to the identity transform, including count(*) with extra operands.
        return base.Transform(lx);
    }
}
