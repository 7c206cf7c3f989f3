/*
 * Expression-rewrite migration that delegates both fragment and whole-query rewriting to
 * LegacyRenderedMessageProperty. The base class applies it across signals, API keys, dashboards,
 * alerts, users and saved queries, and stores only changed documents.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Migration.RenderedMessageProperty;
using Seq.Metastore.Migration;

namespace Seq.Data.Expressions.Migrations;

[Migration(801, "rename the legacy @RenderedMessage built-in property")]
// ReSharper disable once UnusedType.Global
class RenameLegacyRenderedMessageProperty : ExpressionRewriteMigration
{
    protected override bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        return LegacyRenderedMessageProperty.FixExpression(expression, out fixedExpression);
    }

    protected override bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        return LegacyRenderedMessageProperty.FixQuery(query, out fixedQuery);
    }
}
