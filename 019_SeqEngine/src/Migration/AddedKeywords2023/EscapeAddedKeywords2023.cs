/*
 * Escapes newer keywords used as property names in stored filter expressions and queries. Each
 * entry point first screens the text with a cheap, case-insensitive substring test. A candidate is
 * then parsed under LanguageVersion.Seq2022 rules and reformatted from the parsed tree. Text that
 * is not a candidate or fails to parse is reported as unchanged through false, and parse failures
 * are also logged as warnings.
 */
using Seq.Engine.Expressions;
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Expressions.Parser;
using Seq.Engine.Expressions.Tokenization;
using Seq.Engine.Queries.Formatting;
using Seq.Engine.Queries.Parser;
using Serilog;

namespace Seq.Engine.Migration.AddedKeywords2023;

/// <summary>
/// Rewrites expressions that contain keywords introduced in 2023.2 as property names so that they're still valid in
/// future versions of Seq (where at least some of them are reserved keywords).
/// </summary>
public static class EscapeAddedKeywords2023
{
    public static bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        // Null input throws, while every other unusable input only returns false.
        if (expression == null)
            throw new ArgumentNullException(nameof(expression));

        if (!IsCandidate(expression))
        {
            fixedExpression = null;
            return false;
        }

        // Parsing is pinned to Seq2022 rules so the input is read under the older language version
        // rather than the current default.
        if (!SeqExpressionParser.TryParseFilter(expression, out var expr, out var error, LanguageVersion.Seq2022))
        {
            Log.Warning("Expression {Expression} could not be parsed for added keyword escaping, {Error}", expression, error);
            fixedExpression = null;
            return false;
        }

        // True means only that the text was a candidate and parsed, so the reformatted text may
        // match the input.
        fixedExpression = SeqExpressionFormatter.Format(expr, true, StorageSchema.Stream);
        return true;
    }

    public static bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        if (query == null)
            throw new ArgumentNullException(nameof(query));

        if (!IsCandidate(query))
        {
            fixedQuery = null;
            return false;
        }

        // The query path follows the same steps as FixExpression, using QueryParser and
        // QueryFormatter instead.
        if (!QueryParser.TryParse(query, out var q, out var errors, out _, LanguageVersion.Seq2022))
        {
            Log.Warning("Query {Query} could not be parsed for added keyword escaping, {Errors}", query, errors);
            fixedQuery = null;
            return false;
        }

        fixedQuery = QueryFormatter.Format(q, true);
        return true;
    }

    /// <summary>
    /// Matching is by substring, so any text merely containing these words, such as a property
    /// named Lowercase or a string literal, still gets parsed and reformatted.
    /// </summary>
    static bool IsCandidate(string exprOrQuery)
    {
        return exprOrQuery.Contains("explain", StringComparison.OrdinalIgnoreCase) ||
               exprOrQuery.Contains("analyze", StringComparison.OrdinalIgnoreCase) ||
               exprOrQuery.Contains("lower", StringComparison.OrdinalIgnoreCase);
    }
}
