/*
 * Rewrites filter expressions that contain "@" followed by digits by parsing them in 2022 syntax,
 * running the tree through the indexer-literal transformer and formatting it for the stream
 * schema. It returns false with a null output when no such token appears or parsing fails, and it
 * logs parse failures as warnings.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Expressions.Parser;
using Seq.Engine.Expressions.Tokenization;
using Serilog;

namespace Seq.Engine.Migration.IndexerLiterals;

public static class LegacyIndexerLiterals
{
    public static bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression)
    {
        // A null input throws rather than returning false, because only a parsed expression can be
        // judged.
        if (expression == null) throw new ArgumentNullException(nameof(expression));

        var x = new Regex("@[0-9]+");
        // Cheap pre-check that skips parsing: "@12" matches, while "@Message" has no digit right
        // after "@" and does not.
        if (!x.Match(expression).Success)
        {
            fixedExpression = null;
            return false;
        }

        if (!SeqExpressionParser.TryParseFilter(expression, out var expr, out var error, LanguageVersion.Seq2022))
        {
            Log.Warning("Expression {Expression} could not be parsed for legacy indexer literal migration, {Error}", expression, error);
            fixedExpression = null;
            return false;
        }

        var modified = new SeqExpressionLegacyIndexerLiteralTransformer().Transform(expr);
        fixedExpression = SeqExpressionFormatter.Format(modified, standalone: true, storageSchema: StorageSchema.Stream);
        return true;
    }
}
