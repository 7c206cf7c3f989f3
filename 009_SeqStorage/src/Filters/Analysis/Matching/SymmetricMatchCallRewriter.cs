/*
 * Rewrites a two-operand match call so that a regular-expression operand becomes an anchored,
 * compiled Regex constant in second position under the runtime pattern operator; otherwise it
 * picks a case-insensitive operator variant for text matches.
 */
using Seq.Storage.Filters.Expressions;
using System;
using System.Text.RegularExpressions;

namespace Seq.Storage.Filters.Analysis.Matching
{
    class SymmetricMatchCallRewriter : MatchingRewriter
    {
        public override FilterExpression Rewrite(FilterCallExpression lx, FilterExpressionTextMatchingTransformer rewriteArm)
        {
            // Only apply to binary matches.
            if (lx.Operands.Length != 2)
                return base.Rewrite(lx, rewriteArm);

            var optTx0 = lx.Operands[0] as FilterTextExpression;
            var optTx1 = lx.Operands[1] as FilterTextExpression;

            // A regex on the left is swapped to the right and rewritten again, which then takes
            // the path below; when both operands are regexes, the right one becomes the pattern.
            if (optTx0?.Matching == FilterTextMatching.RegularExpression ||
                optTx0?.Matching == FilterTextMatching.RegularExpressionInsensitive ||
                optTx1?.Matching == FilterTextMatching.RegularExpression ||
                optTx1?.Matching == FilterTextMatching.RegularExpressionInsensitive)
            {
                // Put the regex in the second operand
                if (optTx1?.Matching != FilterTextMatching.RegularExpression &&
                    optTx1?.Matching != FilterTextMatching.RegularExpressionInsensitive)
                    return Rewrite(new FilterCallExpression(lx.OperatorName, new[] { lx.Operands[1], lx.Operands[0] }), rewriteArm);

                var regexOptions = RegexOptions.None;
                // IgnoreCase is added for a RegularExpressionInsensitive pattern unless the other
                // operand is Exact text.
                if (UseCaseInsensitiveRegexMatching(optTx0, optTx1.Matching))
                    regexOptions |= RegexOptions.IgnoreCase;

                // Anchoring forces the whole value to match, e.g. a|b becomes ^(?:a|b)$, accepting
                // a but not ab; ExplicitCapture and a one-second timeout also apply.
                var regex = new Regex("^(?:" + optTx1.Text + ")$", regexOptions | RegexOptions.ExplicitCapture, TimeSpan.FromSeconds(1));
                return new FilterCallExpression(
                    FilterLanguage.ToRuntimePattern(lx.OperatorName),
                    new[]
                    {
                        rewriteArm.Transform(lx.Operands[0]),
                        new FilterConstantExpression(regex)
                    });
            }

            // Non-regex matches keep both operands, each rewritten, and switch to the ignore-case
            // operator as UseCaseInsensitiveTextMatching decides.
            return new FilterCallExpression(
                UseCaseInsensitiveTextMatching(optTx0, optTx1) ? FilterLanguage.ToRuntimeIgnoreCase(lx.OperatorName) : lx.OperatorName,
                new[] { rewriteArm.Transform(lx.Operands[0]), rewriteArm.Transform(lx.Operands[1]) });
        }
    }
}
