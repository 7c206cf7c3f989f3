/*
 * Expression-rewrite migration that rewrites expression fragments through
 * LegacyEventTypeExpressions but reports no change for any query. Saved queries are left as they
 * are, while filters and clauses are rewritten.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Migration.EventTypeExpressions;
using Seq.Metastore.Migration;

namespace Seq.Data.Expressions.Migrations;

[Migration(800, "rewrite legacy event type expressions")]
// ReSharper disable once UnusedType.Global
class TransformLegacyEventTypeExpressions : ExpressionRewriteMigration
{
    protected override bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        return LegacyEventTypeExpressions.FixExpression(expression, out fixedExpression);
    }

    protected override bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        fixedQuery = null;
        return false;
    }
}
