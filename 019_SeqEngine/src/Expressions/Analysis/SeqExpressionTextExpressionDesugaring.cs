/*
 * Turns free-text search terms into explicit Contains calls over the fields that hold text for the
 * given storage schema. A text expression becomes a search when it is the whole expression or a
 * direct operand of a logical operator; anywhere else it is reduced to a plain string constant.
 * Event schemas search Message and Exception, metric schemas search Definitions, and
 * StorageSchema.All searches both. Regular-expression text becomes a Regex constant passed to the
 * runtime form of Contains.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using Seq.Engine.Expressions.Analysis.Matching;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis
{
    class SeqExpressionTextExpressionDesugaring : SeqExpressionIdentityTransformer
    {
        readonly StorageSchema _schema;

        public static SeqExpression Rewrite(SeqExpression expression, StorageSchema schema)
        {
            if (expression is SeqTextExpression text)
                return Desugar(text, schema);

            return new SeqExpressionTextExpressionDesugaring(schema).Transform(expression);
        }

        SeqExpressionTextExpressionDesugaring(StorageSchema schema)
        {
            _schema = schema;
        }

        protected override SeqExpression Transform(SeqCallExpression lx)
        {
            // A bare text term beside a comparison under a logical operator becomes a field
            // search, while the comparison is transformed normally.
            if (ExpressionLanguage.LogicalOperators.Contains(lx.OperatorName))
            {
                var arguments = lx.Operands
                    .Select(
                        o => o is SeqTextExpression tx ?
                            Desugar(tx, _schema) :
                            base.Transform(o))
                    .ToArray();

                return new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, arguments);
            }

            return base.Transform(lx);
        }

        protected override SeqExpression Transform(SeqTextExpression tx)
        {
            // Text reached here is an argument of some other call, so it keeps only its string and
            // drops its matching mode.
            return new SeqConstantExpression(tx.Text, null);
        }

        static SeqExpression Desugar(SeqTextExpression tx, StorageSchema schema)
        {
            // None leaves the text expression as it is, and any schema value not listed throws.
            return schema switch
                {
                    StorageSchema.Series => MetricContains(tx),
                    StorageSchema.Stream => EventContains(tx),
                    StorageSchema.All => new SeqCallExpression(false, "Or", EventContains(tx), MetricContains(tx)),
                    StorageSchema.None => tx,
                    _ => throw new ArgumentException("Text expressions are not supported in this context.")
                };
        }

        static SeqExpression EventContains(SeqTextExpression tx)
        {
            var m = Contains(new SeqPropertyExpression("Message", true), tx);
            var e = Contains(new SeqPropertyExpression("Exception", true), tx);
            return new SeqCallExpression(false, "Or", m, e);
        }

        static SeqExpression MetricContains(SeqTextExpression tx)
        {
            // There are two alternatives: any key of Definitions, selected with the Some wildcard,
            // or the "description" member of a Definitions element chosen the same way.
            var named = Contains(
                new SeqCallExpression(
                    false,
                    "ElementAt",
                    new SeqCallExpression(
                        false,
                        "Keys",
                        new SeqPropertyExpression("Definitions", true)),
                    new SeqWildcardExpression(SeqExpressionWildcard.Some)),
                tx);

            var friendlyExpr = Contains(
                new SeqCallExpression(
                    false, 
                    "ElementAt",
                    new SeqCallExpression(
                        false,
                        "ElementAt",
                        new SeqPropertyExpression("Definitions", true),
                        new SeqWildcardExpression(SeqExpressionWildcard.Some)),
                    new SeqConstantExpression("description", null)),
                tx);

            return new SeqCallExpression(false, "Or", named, friendlyExpr);
        }

        static SeqExpression Contains(SeqExpression expr, SeqTextExpression pattern)
        {
        	// The Regex is built once here with the shared match timeout. An invalid pattern makes
        	// the Regex constructor throw ArgumentException during rewriting.
        	if (pattern.Matching is SeqTextMatching.RegularExpression or SeqTextMatching.RegularExpressionInsensitive)
        	{
                var regexOptions =
                    pattern.Matching == SeqTextMatching.RegularExpressionInsensitive
                        ? RegexOptions.IgnoreCase
                        : RegexOptions.None;

                var regex = new Regex(pattern.Text, regexOptions | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Multiline, MatchingRewriter.RegexMatchTimeout);
                return new SeqCallExpression(
                    false,
                    ExpressionLanguage.ToRuntimePattern("Contains"),
                    expr,
                    new SeqConstantExpression(regex, null));
        	}

            // Plain text keeps its case option: only Insensitive matching sets the call's
            // ignore-case flag.
            return new SeqCallExpression(
                pattern.Matching == SeqTextMatching.Insensitive,
                "Contains",
                expr,
                new SeqConstantExpression(pattern.Text, null));
        }
    }
}
