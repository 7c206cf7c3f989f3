/*
 * Hands each single expression and each saved query text to EscapeAddedKeywords2023. Wherever that
 * helper reports a change, the base class's walk over stored documents writes the escaped text
 * back.
 */
using System.Diagnostics.CodeAnalysis;
using Draritro.Migration;
using Seq.Engine.Migration.AddedKeywords2023;

namespace Seq.Server.Data.Expressions.Migrations;

[Migration(900, "Escaped 2023 added keywords")]
class Escape2023AddedKeywords : ExpressionRewriteMigration
{
    protected override bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        return EscapeAddedKeywords2023.FixExpression(expression, out fixedExpression);
    }

    protected override bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        return EscapeAddedKeywords2023.FixQuery(query, out fixedQuery);
    }
}
