/*
 * Passes single expressions and saved SQL query texts to LegacyInternalOperatorNames. The base
 * class stores the rewritten text only where that helper returns true.
 */
using System.Diagnostics.CodeAnalysis;
using Draritro.Migration;
using Seq.Engine.Migration.InternalOperators;

namespace Seq.Server.Data.Expressions.Migrations;

[Migration(700, "hide legacy internal operator names")]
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
