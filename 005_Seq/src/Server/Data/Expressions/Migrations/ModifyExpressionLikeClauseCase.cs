/*
 * Delegates both hooks to LikeCauseCaseSensitivity, so the shared walk over signals, API keys,
 * dashboards, alerts, users and saved queries applies its rewrites to single expressions and to
 * full SQL queries.
 */
using System.Diagnostics.CodeAnalysis;
using Draritro.Migration;
using Seq.Engine.Migration.LikeCauseCase;

namespace Seq.Server.Data.Expressions.Migrations;

[Migration(602, "modify like clause case in signal filters")]
class ModifyExpressionLikeClauseCase : ExpressionRewriteMigration
{
    protected override bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        return LikeCauseCaseSensitivity.FixExpression(expression, out fixedExpression);
    }

    protected override bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        return LikeCauseCaseSensitivity.FixQuery(query, out fixedQuery);
    }
}
