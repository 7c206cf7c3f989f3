/*
 * Expression-rewrite migration that rewrites expression fragments through LegacyIndexerLiterals
 * but reports no change for any query. Saved queries are left as they are, while filters and
 * clauses are rewritten.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Migration.IndexerLiterals;
using Seq.Metastore.Migration;

namespace Seq.Data.Expressions.Migrations;

[Migration(802, "rewrite legacy indexer literals")]
// ReSharper disable once UnusedType.Global
class RewriteLegacyIndexerLiterals : ExpressionRewriteMigration
{
    protected override bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        return LegacyIndexerLiterals.FixExpression(expression, out fixedExpression);
    }

    protected override bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        fixedQuery = null;
        return false;
    }
}
