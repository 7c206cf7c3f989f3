/*
 * Replaces the built-in RenderedMessage property with the built-in Message property in filters and
 * queries. An ordinal substring test for "@RenderedMessage" skips parsing when it is absent, so
 * other casings such as "@renderedmessage" are left untouched. Text that passes is parsed in 2022
 * syntax. The transformer swaps matching property nodes in the tree, and the result is formatted
 * again as standalone text. A parse failure is logged as a warning and returns false with a null
 * output.
 */
using Seq.Engine.Expressions.Analysis;
using System;
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Expressions.Parser;
using Seq.Engine.Expressions.Tokenization;
using Seq.Engine.Queries.Analysis;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Queries.Formatting;
using Seq.Engine.Queries.Parser;
using Serilog;

namespace Seq.Engine.Migration.RenderedMessageProperty;

public static class LegacyRenderedMessageProperty
{
    public static bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        if (expression == null) throw new ArgumentNullException(nameof(expression));

        if (!MayRequireFix(expression))
        {
            fixedExpression = null;
            return false;
        }

        if (!SeqExpressionParser.TryParseFilter(expression, out var expr, out var error, LanguageVersion.Seq2022))
        {
            Log.Warning("Expression {Expression} could not be parsed for legacy property name migration, {Error}", expression, error);
            fixedExpression = null;
            return false;
        }

        var fixedExpr = new SeqExpressionLegacyRenderedMessagePropertyTransformer().Transform(expr);

        fixedExpression = SeqExpressionFormatter.Format(fixedExpr, standalone: true, storageSchema: StorageSchema.Stream);
        return true;
    }

    public static bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery)
    {
        // The query path shares the same pre-check, so only text containing the exact
        // "@RenderedMessage" is parsed.
        if (!MayRequireFix(query))
        {
            fixedQuery = null;
            return false;
        }

        if (!QueryParser.TryParse(query, out var q, out var errors, out _, LanguageVersion.Seq2022))
        {
            Log.Warning("Query {Query} could not be parsed for legacy property name modification, {Errors}", query, errors);
            fixedQuery = null;
            return false;
        }

        // The expression transformer is applied to every clause expression through
        // QueryExpressionTransformer.
        q = new QueryExpressionTransformer(new SeqExpressionLegacyRenderedMessagePropertyTransformer()).Transform(q);

        fixedQuery = QueryFormatter.Format(q, standalone: true);
        return true;
    }

    /// <summary>
    /// The check is shared by both entry points and only looks at raw text, so it can let through
    /// text where the name appears inside a string; the tree rewrite below decides what actually
    /// changes.
    /// </summary>
    static bool MayRequireFix(string expression)
    {
        return expression.Contains("@RenderedMessage", StringComparison.Ordinal);
    }
}

class SeqExpressionLegacyRenderedMessagePropertyTransformer : SeqExpressionIdentityTransformer
{
    protected override SeqExpression Transform(SeqPropertyExpression px)
    {
        // Only a built-in property named exactly "RenderedMessage" is replaced; a user property
        // with the same name has IsBuiltIn false and is kept.
        if (px.IsBuiltIn && px.PropertyName == "RenderedMessage")
            return new SeqPropertyExpression("Message", isBuiltIn: true);

        return base.Transform(px);
    }
}
