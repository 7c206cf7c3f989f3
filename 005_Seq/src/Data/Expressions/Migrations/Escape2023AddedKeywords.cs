/*
 * Expression-rewrite migration whose FixExpression and FixQuery both delegate to
 * EscapeAddedKeywords2023. Stored filters, clauses and saved queries therefore all pass through
 * that rewriter, and the base class stores only the documents that change.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Migration.AddedKeywords2023;
using Seq.Metastore.Migration;

namespace Seq.Data.Expressions.Migrations;

[Migration(900, "Escaped 2023 added keywords")]
// ReSharper disable once UnusedType.Global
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
