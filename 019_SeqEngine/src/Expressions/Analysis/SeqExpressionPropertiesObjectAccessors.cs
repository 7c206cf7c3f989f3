/*
 * Turns lookups of a string key on the built-in Properties object into plain non-built-in property
 * references, and leaves every other call to the identity transformer.
 */
using Seq.Engine.Expressions.Ast;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Engine.Expressions.Analysis;

/// <summary>
/// Rewrites <c>Properties['name']</c> (equivalently, any expression that
/// is <c>ElementAt</c> on the <c>Properties</c> object with a string literal key)
/// to the equivalent direct property reference <c>name</c>.
/// </summary>
class SeqExpressionPropertiesObjectAccessors : SeqExpressionIdentityTransformer
{
    public static SeqExpression Rewrite(SeqExpression actual)
    {
        var rewriter = new SeqExpressionPropertiesObjectAccessors();
        return rewriter.Transform(actual);
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // Case-insensitive calls, other operators and any ElementAt without exactly two operands
        // fall back to the base, which still transforms their operands.
        if (lx.IgnoreCase
            || !ExpressionLanguage.IsSameOperator(lx.OperatorName, "ElementAt")
            || lx.Operands.Length != 2)
        {
            return base.Transform(lx);
        }

        if (lx.Operands[0] is not SeqPropertyExpression p
            || !p.IsBuiltIn
            || p.PropertyName != "Properties"
            || !TryGetEquivalentStringLiteral(lx.Operands[1], out var literal))
        {
            return base.Transform(lx);
        }

        // The matched call is replaced whole, so its operands are not transformed; Properties['A']
        // becomes the property A.
        return new SeqPropertyExpression(literal, false);
    }

    static bool TryGetEquivalentStringLiteral(SeqExpression expression, [NotNullWhen(true)] out string? literal)
    {
        // A string constant, or a text literal matched exactly or case-insensitively, yields its
        // text as the key. Any other text matching mode or expression is rejected.
        if (expression is SeqConstantExpression { ConstantValue: string s })
        {
            literal = s;
            return true;
        }

        if (expression is SeqTextExpression { Matching: SeqTextMatching.Insensitive or SeqTextMatching.Exact } tx)
        {
            literal = tx.Text;
            return true;
        }

        literal = null;
        return false;
    }
}
