/*
 * Sets the ignore-case flag on legacy like and not-like calls in standalone expressions and inside
 * queries. Both entry points use the same cheap "like" check and 2022-syntax parse, and they
 * return false with a null output, plus a warning in the log, when parsing fails. Queries wrap the
 * same modifier in QueryExpressionTransformer, so every clause expression is visited. The modifier
 * rewrites operands before it inspects the call itself.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Expressions.Parser;
using Seq.Engine.Expressions.Tokenization;
using Seq.Engine.Queries.Analysis;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Queries.Formatting;
using Seq.Engine.Queries.Parser;
using Serilog;

namespace Seq.Engine.Migration.LikeCauseCase;

public static class LikeCauseCaseSensitivity
{
    /// <summary>
    /// Marks like and not like calls `ci`, keeping the case-insensitive matching they had in 2022
    /// syntax. A cheap case-insensitive substring test skips parsing when "like" cannot occur.
    /// </summary>
    public static bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        if (expression == null) throw new ArgumentNullException(nameof(expression));

        // The check is case-insensitive, so "LIKE" or "NotLike" still goes through to parsing.
        if (expression.IndexOf("like", StringComparison.OrdinalIgnoreCase) == -1)
        {
            fixedExpression = null;
            return false;
        }

        if (!SeqExpressionParser.TryParseFilter(expression, out var expr, out var error, LanguageVersion.Seq2022))
        {
            Log.Warning("Expression {Expression} could not be parsed for like clause case modification, {Error}", expression, error);
            fixedExpression = null;
            return false;
        }

        var fixedExpr = new SeqExpressionLikeClauseCaseSensitivityModifier().Transform(expr);
        fixedExpression = SeqExpressionFormatter.Format(fixedExpr, standalone: true, storageSchema: StorageSchema.Stream);
        return true;
    }

    /// <summary>
    /// Same pre-check and parse as FixExpression, but for a full query.
    /// </summary>
    public static bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        if (query == null) throw new ArgumentNullException(nameof(query));

        if (query.IndexOf("like", StringComparison.OrdinalIgnoreCase) == -1)
        {
            fixedQuery = null;
            return false;
        }

        if (!QueryParser.TryParse(query, out var q, out var errors, out _, LanguageVersion.Seq2022))
        {
            Log.Warning("Query {Query} could not be parsed for like clause case modification, {Errors}", query, errors);
            fixedQuery = null;
            return false;
        }

        // Wrapping the modifier in QueryExpressionTransformer applies it to each expression the
        // query transformer visits.
        q = new QueryExpressionTransformer(new SeqExpressionLikeClauseCaseSensitivityModifier()).Transform(q);

        fixedQuery = QueryFormatter.Format(q, standalone: true);
        return true;
    }
}

class SeqExpressionLikeClauseCaseSensitivityModifier : SeqExpressionIdentityTransformer
{
    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // The base rewrite runs first, so nested like calls inside the operands are also flagged.
        // The cast means the base transformer must return a call for a call; any other node type
        // would throw InvalidCastException.
        var reconstructed = (SeqCallExpression)base.Transform(lx);

        // The operator name on the rebuilt call is checked, and a call that already ignores case
        // is simply rebuilt with the flag still set.
        if (ExpressionLanguage.IsSameOperator(reconstructed.OperatorName, "_Seq_Like") ||
            ExpressionLanguage.IsSameOperator(reconstructed.OperatorName, "_Seq_NotLike"))
        {
            return new SeqCallExpression(
                ignoreCase: true,
                reconstructed.OperatorName,
                reconstructed.Operands);
        }

        // Calls to any other operator keep their flag and their rebuilt operands as they are.
        return reconstructed;
    }
}
