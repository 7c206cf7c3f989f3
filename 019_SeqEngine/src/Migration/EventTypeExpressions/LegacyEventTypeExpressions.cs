/*
 * Migrates a stored filter expression that may use the legacy $hex event type syntax. The
 * expression is parsed under Seq2022 rules, its matching variables are rewritten into EventType
 * comparisons, and the tree is reformatted. Text without a '$' or that fails to parse is reported
 * as unchanged through false.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Expressions.Parser;
using Seq.Engine.Expressions.Tokenization;
using Serilog;

namespace Seq.Engine.Migration.EventTypeExpressions;

public static class LegacyEventTypeExpressions
{
    public static bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        if (expression == null)
            throw new ArgumentNullException(nameof(expression));

        // Avoid introducing quotes where they're not necessary:
        if (!expression.Contains('$', StringComparison.OrdinalIgnoreCase))
        {
            fixedExpression = null;
            return false;
        }

        // A '$' anywhere qualifies, including one inside a string literal, so expressions with no
        // event type variable can still be reformatted and return true.
        if (!SeqExpressionParser.TryParseFilter(expression, out var expr, out var error, LanguageVersion.Seq2022))
        {
            Log.Warning("Expression {Expression} could not be parsed for legacy event type expression migration, {Error}", expression, error);
            fixedExpression = null;
            return false;
        }

        var fixedExpr = new SeqExpressionLegacyEventTypeExpressionTransformer().Transform(expr);
        fixedExpression = SeqExpressionFormatter.Format(fixedExpr, true, StorageSchema.Stream);
        return true;
    }
}
