/*
 * Translates SQL-style `_Seq_Like` and `_Seq_NotLike` calls into string-matching calls. Operands
 * are transformed first, bottom-up. A literal pattern is then reduced to the cheapest form that
 * covers it: case-insensitive equality, starts-with, ends-with or contains. Any other pattern
 * becomes a case-insensitive regular expression built by LikeToRegex. NotLike is the strict
 * negation of the same rewrite, and a pattern that is not a literal string gives the Undefined
 * constant.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Flare.Events.Filters.Expressions;
using Dict = System.Collections.Generic.Dictionary<string, Flare.Events.Filters.Analysis.Matching.MatchingRewriter>;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionSqlLikeTransformer : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression expression)
        {
            return new FilterExpressionSqlLikeTransformer().Transform(expression);
        }

        /// <summary>
        /// Pattern examples: `abc` gives `_Seq_EqualIgnoreCase`; `abc%` gives StartsWith `abc`;
        /// `%abc` gives EndsWith `abc`; `%abc%` gives Contains `abc`. The patterns `a%c`, `a_c` and
        /// a lone `%` fall through to the regex.
        /// </summary>
        private static FilterExpression Like(FilterExpression lhs, string rhs)
        {
            if (false == rhs.Contains('%') && false == rhs.Contains('_'))
            {
                return new FilterCallExpression("_Seq_EqualIgnoreCase", new FilterExpression[]
                    { lhs, new FilterConstantExpression(rhs) });
            }

            // Any `_` rules out the shortcuts, since it stands for exactly one character; the
            // length check sends a lone `%` to the regex path.
            if (rhs.Length > 1 && false == rhs.Contains('_'))
            {
                var percents = rhs.Count(ch => ch == '%');
                if (percents == 1)
                {
                    // We know is not regular expression, so only consider head and tail match

                    var pos = rhs.IndexOf('%');
                    var sub = rhs.Remove(pos, 1);
                    if (pos == 0)
                        return new FilterCallExpression("_Seq_EndsWithIgnoreCase",
                            new FilterExpression[] { lhs, new FilterConstantExpression(sub) });
                    if (pos == rhs.Length - 1)
                        return new FilterCallExpression("_Seq_StartsWithIgnoreCase",
                            new FilterExpression[] { lhs, new FilterConstantExpression(sub) });
                }
                else if (percents == 2)
                {
                    // The length check keeps `%%`, which LikeToRegex reads as an escaped literal
                    // percent, from becoming Contains of an empty string.
                    if (rhs.Length > 2 && rhs.StartsWith("%") && rhs.EndsWith("%"))
                    {
                        // Match those with two single-percents

                        var sub = rhs.Substring(1, rhs.Length - 2);
                        return new FilterCallExpression("_Seq_ContainsIgnoreCase",
                            new FilterExpression []{ lhs, new FilterConstantExpression(sub) });
                    }
                }
            }
            var regex = LikeToRegex(rhs);
            return new FilterCallExpression("Equal", new FilterExpression[]
                { lhs, new FilterTextExpression(regex, FilterTextMatching.RegularExpressionInsensitive) });
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            // This override replaces the base call handling, so every call, not only Like, is
            // rebuilt here from its transformed operands.
            var ops = lx.Operands.Select(Transform).ToArray();
            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_Like"))
            {
                if (ops.Length == 2)
                {
                    string constant;
                    if (TryGetEquivalentStringLiteral(ops[1], out constant))
                        return Like(ops[0], constant);
                }

                // A wrong operand count or a pattern that is not a literal yields Undefined rather
                // than an error.
                return new FilterConstantExpression(Undefined.Value);
            }

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_NotLike"))
            {
                if (ops.Length == 2)
                {
                    string constant;
                    if (TryGetEquivalentStringLiteral(ops[1], out constant))
                        return new FilterCallExpression("_Seq_StrictNot", new [] { Like(ops[0], constant) });
                }

                return new FilterConstantExpression(Undefined.Value);
            }

            return new FilterCallExpression(lx.OperatorName, ops);
        }

        private static bool TryGetEquivalentStringLiteral(FilterExpression expression, out string literal)
        {
            var cx = expression as FilterConstantExpression;
            if (cx != null)
            {
                var text = cx.ConstantValue as string;
                if (text != null)
                {
                    literal = text;
                    return true;
                }
            }

            var tx = expression as FilterTextExpression;
            if (tx != null && (tx.Matching == FilterTextMatching.Insensitive || tx.Matching == FilterTextMatching.Exact))
            {
                literal = tx.Text;
                return true;
            }

            literal = null;
            return false;
        }

        /// <summary>
        /// Builds a regex body one character at a time and adds no anchors. `%` becomes
        /// `(.|\r|\n)*` so it spans line breaks, and `_` becomes `.`. A doubled `%%` or `__` emits
        /// that literal character and skips the second one. Every other character goes through
        /// Regex.Escape. For example, `a_b%` gives `a.b(.|\r|\n)*` and `50%%` gives `50%`.
        /// </summary>
        internal static string LikeToRegex(string like)
        {
            var regex = "";
            for (var i = 0; i < like.Length; ++i)
            {
                var ch  = like[i];
                var nxt = i == like.Length - 1 ? (char?) null : like[i + 1];

                if (ch == '%')
                {
                    if (nxt == '%')
                    {
                        regex += '%';
                        ++i;
                    }
                    else
                    {
                        regex += "(.|\\r|\\n)*";
                    }
                }
                else if (ch == '_')
                {
                    if (nxt == '_')
                    {
                        regex += '_';
                        ++i;
                    }
                    else
                    {
                        regex += '.';
                    }
                }
                else
                {
                    regex += Regex.Escape(ch.ToString());
                }
            }

            return regex;
        }
    }
}
