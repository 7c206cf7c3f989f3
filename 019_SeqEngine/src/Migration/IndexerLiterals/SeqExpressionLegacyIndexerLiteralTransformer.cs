/*
 * Turns built-in property references with all-digit names into ordinary non-built-in properties,
 * leaving every other property to the base transformer.
 */
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Migration.IndexerLiterals;

internal class SeqExpressionLegacyIndexerLiteralTransformer : SeqExpressionIdentityTransformer
{
    protected override SeqExpression Transform(SeqPropertyExpression px)
    {
        if (px.IsBuiltIn && px.PropertyName.All(char.IsDigit))
            return new SeqPropertyExpression(px.PropertyName, false);

        return base.Transform(px);
    }
}
