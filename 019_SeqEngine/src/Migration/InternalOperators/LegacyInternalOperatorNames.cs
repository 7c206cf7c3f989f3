/*
 * Migrates filters and queries that use internal "_Seq_" operators to current syntax. A
 * case-insensitive substring test skips parsing when "_Seq_" cannot occur, so "_seq_isnull" still
 * passes. Otherwise the text is parsed in 2022 syntax, rewritten by two passes and formatted
 * again. The case-insensitive operator pass runs first and the Is pass runs second, for standalone
 * expressions and for each expression inside a query alike. Both entry points return false with a
 * null output when the pre-check fails or parsing fails, and they log a warning on a parse
 * failure.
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

namespace Seq.Engine.Migration.InternalOperators;

public static class LegacyInternalOperatorNames
{
    public static bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        if (expression == null) throw new ArgumentNullException(nameof(expression));

        if (expression.Contains("_Seq_", StringComparison.OrdinalIgnoreCase) == false)
        {
            fixedExpression = null;
            return false;
        }

        if (!SeqExpressionParser.TryParseFilter(expression, out var expr, out var error, LanguageVersion.Seq2022))
        {
            Log.Warning("Expression {Expression} could not be parsed for legacy operator migration, {Error}", expression, error);
            fixedExpression = null;
            return false;
        }

        var fixedExpr = new SeqExpressionLegacyCIOperatorMigrator().Transform(expr);
        // Same pass order as QueryLegacyOperatorNameMigrator, so a filter and a query containing
        // the same text get the same rewrite.
        fixedExpr = new SeqExpressionLegacyIsOperatorMigrator().Transform(fixedExpr);

        // Unlike the other migrations here, expressions are formatted with standalone set to
        // false.
        fixedExpression = SeqExpressionFormatter.Format(fixedExpr, standalone: false, storageSchema: StorageSchema.Stream);
        return true;
    }

    public static bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        if (query == null) throw new ArgumentNullException(nameof(query));

        if (query.Contains("_Seq_", StringComparison.OrdinalIgnoreCase) == false)
        {
            fixedQuery = null;
            return false;
        }

        // The discarded out value is not used by this migration; only the parsed query and the
        // errors matter.
        if (!QueryParser.TryParse(query, out var q, out var errors, out _, LanguageVersion.Seq2022))
        {
            Log.Warning("Query {Query} could not be parsed for legacy operator migration, {Errors}", query, errors);
            fixedQuery = null;
            return false;
        }

        q = new QueryLegacyOperatorNameMigrator().Transform(q);
        fixedQuery = QueryFormatter.Format(q, standalone: false);
        return true;
    }
}

/// <summary>
/// Runs both operator passes on each expression that the QueryTransformer base reaches, such as
/// where, having, select columns, groupings, orderings and join calls.
/// </summary>
class QueryLegacyOperatorNameMigrator : QueryTransformer
{
    /// <summary>
    /// The two passes hold no per-call state here, so one instance of each is reused for every
    /// expression in the query.
    /// </summary>
    readonly SeqExpressionLegacyCIOperatorMigrator _ciOperatorMigrator = new SeqExpressionLegacyCIOperatorMigrator();
    readonly SeqExpressionLegacyIsOperatorMigrator _isOperatorMigrator = new SeqExpressionLegacyIsOperatorMigrator();

    protected override SeqExpression Transform(SeqExpression expression)
    {
        var result = _ciOperatorMigrator.Transform(expression);
        return _isOperatorMigrator.Transform(result);
    }
}

/// <summary>
/// Turns an internal operator with a case-insensitive name into its base name, flagged
/// ignoring case. For example, "_Seq_FooIgnoreCase" becomes "Foo" with IgnoreCase set.
/// </summary>
class SeqExpressionLegacyCIOperatorMigrator : SeqExpressionIdentityTransformer
{
    /// <summary>
    /// Only operators that are both internal and case-insensitive are rebuilt with ignoreCase set;
    /// any other call goes to the base transformer, which continues into its operands.
    /// </summary>
    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        if (ExpressionLanguage.IsInternal(lx.OperatorName) &&
            ExpressionLanguage.IsCaseInsensitive(lx.OperatorName))
        {
            return new SeqCallExpression(
                ignoreCase: true,
                ToBaseOperatorName(lx.OperatorName),
                lx.Operands);
        }

        return base.Transform(lx);
    }

    static string ToBaseOperatorName(string op)
    {
        // Removes every occurrence of both substrings, not just a prefix or suffix; in keeps its
        // internal name, as it has no call syntax.
        var name = op.Replace("_Seq_", "").Replace("IgnoreCase", "");
        // Worked example: "_Seq_LikeIgnoreCase" becomes "Like", while "_Seq_InIgnoreCase" becomes
        // "In" and is then swapped for the internal SQL in operator name.
        return name.IsSameOperator("In") ? ExpressionLanguage.IntermediateOpSqlIn : name;
    }
}

/// <summary>
/// Rewrites each legacy "_Seq_Is" call into "_Seq_IsNull" or "_Seq_IsNotNull" when its second
/// operand is null or Not(null); any other form becomes the constant false.
/// </summary>
class SeqExpressionLegacyIsOperatorMigrator : SeqExpressionIdentityTransformer
{
    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // Calls to any other operator are left to the base transformer, which keeps searching
        // inside them for nested "_Seq_Is" calls.
        if (!ExpressionLanguage.IsSameOperator(lx.OperatorName, "_Seq_Is"))
            return base.Transform(lx);

        // Only two-operand calls can be migrated; calls with any other operand count fall through
        // to the constant false below.
        if (lx.Operands.Length == 2)
        {
            // Is(A, null) becomes _Seq_IsNull(A), with the first operand kept and the null
            // constant dropped.
            if (lx.Operands[1] is SeqConstantExpression { ConstantValue: null })
                return new SeqCallExpression(ignoreCase: false, "_Seq_IsNull", [lx.Operands[0]]);

            // Is(A, Not(null)) becomes _Seq_IsNotNull(A); the Not call must have exactly one
            // operand, and that operand must be the null constant.
            if (lx.Operands[1] is SeqCallExpression { OperatorName: var notOp } nop &&
                ExpressionLanguage.IsSameOperator(notOp, "Not") &&
                nop.Operands.Length == 1 &&
                nop.Operands[0] is SeqConstantExpression { ConstantValue: null })
            {
                return new SeqCallExpression(ignoreCase: false, "_Seq_IsNotNull", [lx.Operands[0]]);
            }
        }

        // Every other form, such as Is(A, 3), is logged at information level and turned into
        // false, so the enclosing predicate changes meaning instead of failing.
        Log.Information("Could not migrate the expression {Expression} to current syntax; replacing with constant false", lx.DumpFormat);
        return new SeqConstantExpression(false, null);
    }
}
