/*
 * Rewrites two-operand text operators by how their right operand matches. A regex right operand
 * becomes a constant holding a compiled Regex, under the operator's pattern variant. Otherwise the
 * operator becomes its ignore-case variant when the base class's rule says so, and its operands
 * are transformed.
 */
using System;
using System.Text.RegularExpressions;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis.Matching
{
    class RegexSecondMatchCallRewriter : MatchingRewriter
    {
        public override FilterExpression Rewrite(FilterCallExpression lx, FilterExpressionTextMatchingTransformer rewriteArm)
        {
            if (lx.Operands.Length != 2)
                return base.Rewrite(lx, rewriteArm);

            var left = lx.Operands[0] as FilterTextExpression;
            var right = lx.Operands[1] as FilterTextExpression;

            // With a non-text right operand, `right?.Matching` is null, so the call takes the
            // plain path below.
            if (right?.Matching == FilterTextMatching.RegularExpression ||
                right?.Matching == FilterTextMatching.RegularExpressionInsensitive)
            {
                var options = RegexOptions.None;
                if (UseCaseInsensitiveRegexMatching(left, right.Matching))
                    options = RegexOptions.IgnoreCase;

                // An invalid pattern makes the Regex constructor throw. Each match is limited to
                // one second, after which Regex raises a timeout.
                var matcheeRegex = new Regex(right.Text, options | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Multiline,
                    TimeSpan.FromSeconds(1));

                return new FilterCallExpression(FilterLanguage.ToRuntimePattern(lx.OperatorName),
                    rewriteArm.Transform(lx.Operands[0]), new FilterConstantExpression(matcheeRegex));
            }

            // Left or right can be null here when that operand is not text. Both are passed to the
            // case-sensitivity check as they are.
            return new FilterCallExpression(
                UseCaseInsensitiveTextMatching(left, right) ?
                    FilterLanguage.ToRuntimeIgnoreCase(lx.OperatorName) :
                    lx.OperatorName,
                rewriteArm.Transform(lx.Operands[0]),
                rewriteArm.Transform(lx.Operands[1]));
        }
    }
}
