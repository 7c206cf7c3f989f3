/*
 * Expression-rewrite migration that delegates both fragment and whole-query rewriting to
 * LikeCauseCaseSensitivity. The base class applies it across signals, API keys, dashboards,
 * alerts, users and saved queries, and stores only changed documents.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Migration.LikeCauseCase;
using Seq.Metastore.Migration;

namespace Seq.Data.Expressions.Migrations;

[Migration(602, "modify like clause case in signal filters")]
// ReSharper disable once UnusedType.Global
class ModifyExpressionLikeClauseCase: ExpressionRewriteMigration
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
