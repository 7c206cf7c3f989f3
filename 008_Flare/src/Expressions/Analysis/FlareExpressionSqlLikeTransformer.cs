/*
 * Rewrites SQL-style like and not-like calls into runtime string calls, and rebuilds every other
 * call with its operands transformed. Transform rewrites operands first and takes the literal
 * pattern. It then hands the pattern to Like, which tries the Equal, EndsWith, StartsWith and
 * Contains forms in turn before falling back to a regex built by LikeToRegex. Not-like wraps
 * whatever Like returns in _Seq_StrictNot.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Lowers SQL-style `like` and `not like` into runtime string operations: a pattern with no
    /// wildcards becomes an equality, a single leading or trailing % a suffix or prefix test,
    /// %x% a containment test, and anything else a regular expression.
    /// </summary>
    internal class FlareExpressionSqlLikeTransformer : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Rewrite(FlareExpression expression) =>
            new FlareExpressionSqlLikeTransformer().Transform(expression);

        private static FlareExpression Like(FlareExpression lhs, string rhs, bool ignoreCase)
        {
            // A pattern with neither wildcard character becomes a plain equality that keeps the ci
            // flag, so 'abc' gives Equal(lhs, 'abc').
            if (!rhs.Contains('%') && !rhs.Contains('_'))
                return new FlareCallExpression(ignoreCase, "Equal", lhs, new FlareConstantExpression(rhs));

            // A lone '%' is one character long, so it skips these shortcuts and becomes the regex
            // (.|\r|\n)*.
            if (rhs.Length > 1 && !rhs.Contains('_'))
            {
                var percents = rhs.Count(ch => ch == '%');
                if (percents == 1)
                {
                    var pos = rhs.IndexOf('%');
                    var sub = rhs.Remove(pos, 1);
                    if (pos == 0)
                        return new FlareCallExpression(ignoreCase, "EndsWith", lhs, new FlareConstantExpression(sub));
                    // For 'ab%', pos is 2, which is Length - 1, so the result is StartsWith(lhs,
                    // 'ab'). A middle %, as in 'a%b', matches neither branch and falls through to
                    // the regex.
                    if (pos == rhs.Length - 1)
                        return new FlareCallExpression(ignoreCase, "StartsWith", lhs, new FlareConstantExpression(sub));
                }
                else if (percents == 2 && rhs.Length > 2 && rhs.StartsWith("%") && rhs.EndsWith("%"))
                {
                    // '%ab%' gives Contains(lhs, 'ab'). The Length > 2 test keeps '%%', an escaped
                    // literal %, out of this branch.
                    return new FlareCallExpression(ignoreCase, "Contains", lhs, new FlareConstantExpression(rhs.Substring(1, rhs.Length - 2)));
                }
            }

            // The ci flag moves into the text node's matching kind, since this call is built
            // without IgnoreCase.
            return new FlareCallExpression("Equal", lhs, new FlareTextExpression(LikeToRegex(rhs),
                ignoreCase ? FlareTextMatching.RegularExpressionInsensitive : FlareTextMatching.RegularExpression));
        }

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            var ops = lx.Operands.Select(Transform).ToArray();
            var isLike = ExpressionLanguage.IsSameOperator(lx.OperatorName, "_Seq_Like");
            if (isLike || ExpressionLanguage.IsSameOperator(lx.OperatorName, "_Seq_NotLike"))
            {
                // A pattern that is not a literal string gives undefined.
                if (ops.Length != 2 || ops[1] is not FlareConstantExpression { ConstantValue: string pattern })
                    return new FlareCallExpression("_Seq_Undefined");

                var like = Like(ops[0], pattern, lx.IgnoreCase);
                return isLike ? like : new FlareCallExpression("_Seq_StrictNot", like);
            }

            return new FlareCallExpression(lx.IgnoreCase, lx.OperatorName, ops);
        }

        /// <summary>
        /// % matches any run of characters and _ any one character; %% and __ stand for the
        /// characters themselves.
        /// </summary>
        internal static string LikeToRegex(string like)
        {
            var regex = "";
            for (var i = 0; i < like.Length; ++i)
            {
                var ch = like[i];
                // nxt is null on the last character, so a trailing % or _ is never read as the
                // first half of a doubled pair.
                var nxt = i == like.Length - 1 ? (char?)null : like[i + 1];
                if (ch == '%')
                {
                    // A single % matches any run, including line breaks, because . alone does not
                    // match \n.
                    if (nxt == '%') { regex += '%'; ++i; }
                    else regex += "(.|\\r|\\n)*";
                }
                else if (ch == '_')
                {
                    if (nxt == '_') { regex += '_'; ++i; }
                    else regex += '.';
                }
                else
                {
                    // Other characters are escaped so that regex metacharacters match literally:
                    // 'a.b_' becomes a\.b. (an escaped dot, then an unescaped one).
                    regex += Regex.Escape(ch.ToString());
                }
            }
            return regex;
        }
    }
}
