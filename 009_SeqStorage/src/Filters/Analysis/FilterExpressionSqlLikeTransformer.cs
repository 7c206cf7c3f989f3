/*
 * Rewrites like and not-like calls anywhere in a filter tree into pattern-equality calls whose
 * right operand is a compiled Regex. All other nodes are left to the identity transformer. The
 * pattern must be literal text or a string constant; otherwise the call passes through unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    /// <summary>
    /// Turns SQL `x like 'a%b_'` into a case-insensitive whole-value pattern match, and `not like`
    /// into its negation. In the pattern % is any run of characters and _ one character; %% and __
    /// stand for the characters themselves.
    /// </summary>
    class FilterExpressionSqlLikeTransformer : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression expression)
        {
            return new FilterExpressionSqlLikeTransformer().Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            var like = FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_Like");
            // Only two-operand calls are rewritten; other arities and other operators go to the
            // base transformer.
            if ((!like && !FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_NotLike")) || lx.Operands.Length != 2)
                return base.Transform(lx);

            string pattern;
            if (lx.Operands[1] is FilterTextExpression tx)
                pattern = tx.Text;
            else if (lx.Operands[1] is FilterConstantExpression cx && cx.ConstantValue is string s)
                pattern = s;
            else
                return base.Transform(lx);

            // Singleline lets % match across line breaks, which . would otherwise stop at;
            // ExplicitCapture keeps parentheses from creating numbered groups.
            var regex = new Regex(LikeToRegex(pattern), RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline);
            // The left operand is transformed too, so like calls nested inside it are also
            // rewritten.
            return new FilterCallExpression(like ? "_Seq_EqualPattern" : "_Seq_NotEqualPattern",
                Transform(lx.Operands[0]), new FilterConstantExpression(regex));
        }

        static string LikeToRegex(string pattern)
        {
            var regex = new StringBuilder("^");
            for (var i = 0; i < pattern.Length; ++i)
            {
                var ch = pattern[i];
                // Pairs are taken from left to right, so %%% becomes a literal % followed by .*,
                // because the third % has no partner.
                var doubled = i + 1 < pattern.Length && pattern[i + 1] == ch;
                if ((ch == '%' || ch == '_') && doubled)
                {
                    regex.Append(Regex.Escape(ch.ToString()));
                    ++i;
                }
                else if (ch == '%')
                    regex.Append(".*");
                else if (ch == '_')
                    regex.Append('.');
                else
                    regex.Append(Regex.Escape(ch.ToString()));
            }
            // The anchors at both ends make a match cover the whole value, which the
            // pattern-equality operators rely on.
            return regex.Append('$').ToString();
        }
    }
}
