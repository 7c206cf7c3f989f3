/*
 * Expression-rewrite migration that delegates both fragment and whole-query rewriting to
 * LegacyInternalOperatorNames. The base class applies it across signals, API keys, dashboards,
 * alerts, users and saved queries, and stores only changed documents.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Migration.InternalOperators;
using Seq.Metastore.Migration;

namespace Seq.Data.Expressions.Migrations;

[Migration(700, "hide legacy internal operator names")]
// ReSharper disable once UnusedType.Global
class RemoveLegacyInternalOperators : ExpressionRewriteMigration
{
    protected override bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        return LegacyInternalOperatorNames.FixExpression(expression, out fixedExpression);
    }

    protected override bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        return LegacyInternalOperatorNames.FixQuery(query, out fixedQuery);
    }
}
