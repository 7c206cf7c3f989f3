/*
 * Applies LegacyEventTypeExpressions to each single expression the base class visits. FixQuery
 * always returns false, so saved SQL query documents are never changed or stored by this
 * migration.
 */
using System.Diagnostics.CodeAnalysis;
using Draritro.Migration;
using Seq.Engine.Migration.EventTypeExpressions;
using Seq.Server.Data.Signals.Expressions;

namespace Seq.Server.Data.Expressions.Migrations;

[Migration(800, "rewrite legacy event type expressions")]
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
