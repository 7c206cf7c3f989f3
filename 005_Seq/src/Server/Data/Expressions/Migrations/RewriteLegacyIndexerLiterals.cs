/*
 * Rewrites single filter, clause and column expressions through LegacyIndexerLiterals. FixQuery
 * always reports no change, so saved SQL queries are left untouched.
 */
using System.Diagnostics.CodeAnalysis;
using Draritro.Migration;
using Seq.Engine.Migration.IndexerLiterals;

namespace Seq.Server.Data.Expressions.Migrations;

[Migration(802, "rewrite legacy indexer literals")]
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
