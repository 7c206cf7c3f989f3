/*
 * Rewrites LIKE and NOT LIKE calls whose pattern is a literal string into cheaper string calls
 * where the pattern allows it. Transform rewrites operands first, then hands a recognized call's
 * left operand and pattern to Like. Like picks Equal, StartsWith, EndsWith or Contains for simple
 * patterns, and otherwise falls back to a regular-expression match built by LikeToRegex. In a
 * pattern, '%' and '_' are wildcards, and a doubled "%%" or "__" stands for the literal character.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis
{
    class SeqExpressionSqlLikeTransformer : SeqExpressionIdentityTransformer
    {
        public static SeqExpression Rewrite(SeqExpression expression)
        {
            return new SeqExpressionSqlLikeTransformer().Transform(expression);
        }

        // Not exposed publicly because the SQL-style semantics of the strings in C# seem likely to cause problems.
        internal static SeqExpression Like(bool ignoreCase, SeqExpression lhs, string rhs)
        {
            if (lhs == null) throw new ArgumentNullException(nameof(lhs));
            if (rhs == null) throw new ArgumentNullException(nameof(rhs));

            // With no wildcard characters at all the pattern is compared for plain equality, so
            // "abc" becomes Equal(lhs, "abc").
            if (!rhs.Contains('%') && !rhs.Contains('_'))
                return new SeqCallExpression(
                    ignoreCase,
                    "Equal",
                    lhs,
                    new SeqConstantExpression(rhs, null));

            // Single-character patterns and patterns with a lone '_' wildcard skip the shortcuts;
            // a doubled "__" is allowed because it is just a literal underscore.
            if (rhs.Length > 1 && !ContainsUnescapedUnderscores(rhs))
            {
                var percentCount = rhs.Count(ch => ch == '%');
                if (percentCount == 1)
                {
                    // Unescaped underscores at the beginning and end of the
                    // pattern can be easily and safely unescaped since
                    // EndsWith and StartsWith never perform wildcard matching.

                    var idx = rhs.IndexOf('%');
                    // For example, "ab__c%" has its '%' at the end, so it becomes StartsWith(lhs,
                    // "ab_c"). A '%' in the middle, as in "a%b", matches neither branch and falls
                    // through to the regex.
                    var unescaped = UnescapeUnderscores(rhs.Remove(idx, 1));
                    if (idx == 0)
                    {
                        return new SeqCallExpression(
                            ignoreCase,
                            "EndsWith",
                            lhs,
                            new SeqConstantExpression(unescaped, null));
                    }

                    if (idx == rhs.Length - 1)
                    {
                        return new SeqCallExpression(
                            ignoreCase,
                            "StartsWith",
                            lhs,
                            new SeqConstantExpression(unescaped, null));
                    }
                }
                else if (percentCount == 2)
                {
                    // The length check keeps "%%", an escaped literal percent, out of this branch,
                    // while "%__%" becomes Contains(lhs, "_").
                    if (rhs.Length > 2 && rhs.StartsWith('%') && rhs.EndsWith('%'))
                    {
                        return new SeqCallExpression(
                            ignoreCase,
                            "Contains",
                            lhs,
                            new SeqConstantExpression(UnescapeUnderscores(rhs[1..^1]),
                                                      null));
                    }
                }
            }

            // Everything else, such as "a_c" or "a%b%c", is matched through Equal against a
            // RegularExpression text expression.
            var regex = LikeToRegex(rhs);
            return new SeqCallExpression(ignoreCase,
                                         "Equal",
                                         lhs,
                                         new SeqTextExpression(regex, SeqTextMatching.RegularExpression));
        }

        protected override SeqExpression Transform(SeqCallExpression lx)
        {
            var rewritten = (SeqCallExpression)base.Transform(lx);
            if (ExpressionLanguage.IsSameOperator(
                    rewritten.OperatorName,
                    "_Seq_Like"))
            {
                // Only a two-operand call whose pattern is a literal is rewritten; a computed
                // pattern leaves the call as it was.
                if (rewritten.Operands.Length == 2 &&
                    TryGetEquivalentStringLiteral(
                        rewritten.Operands[1],
                        out var literal))
                {
                    return Like(rewritten.IgnoreCase, rewritten.Operands[0], literal);
                }
            }
            else if (ExpressionLanguage.IsSameOperator(
                         rewritten.OperatorName,
                         "_Seq_NotLike"))
            {
                if (rewritten.Operands.Length == 2 &&
                    TryGetEquivalentStringLiteral(
                        rewritten.Operands[1],
                        out var literal))
                {
                    // NOT LIKE is the LIKE rewrite wrapped in _Seq_StrictNot; the wrapper's
                    // ignore-case flag is false, and the case option stays on the inner call.
                    return new SeqCallExpression(
                        false,
                        "_Seq_StrictNot",
                        Like(rewritten.IgnoreCase, rewritten.Operands[0], literal));
                }
            }

            return rewritten;
        }

        /// <summary>
        /// Text expressions count as literals only with Exact or Insensitive matching, since
        /// regular-expression text is not a LIKE pattern.
        /// </summary>
        static bool TryGetEquivalentStringLiteral(SeqExpression expression, out string literal)
        {
            if (expression is SeqConstantExpression c &&
                c.ConstantValue is string s)
            {
                literal = s;
                return true;
            }

            if (expression is SeqTextExpression t &&
                (t.Matching == SeqTextMatching.Insensitive ||
                 t.Matching == SeqTextMatching.Exact))
            {
                literal = t.Text;
                return true;
            }

            literal = null;
            return false;
        }

        internal static bool ContainsUnescapedUnderscores(string s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            // Removing every "__" pair first leaves only lone underscores: "a__b" gives "ab"
            // (false), while "a___b" leaves "a_b" (true).
            return s.Replace("__", "").Contains('_');
        }

        internal static string UnescapeUnderscores(string s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            // A lone '_' is rejected rather than changed, so callers check
            // ContainsUnescapedUnderscores first.
            if (ContainsUnescapedUnderscores(s))
                throw new ArgumentException(
                    "To unescape underscores, no escaped underscores should exist.",
                    nameof(s));

            return s.Replace("__", "_");
        }

        internal static string LikeToRegex(string like)
        {
            if (like == null) throw new ArgumentNullException(nameof(like));

            var regex = "";
            for (var i = 0; i < like.Length; ++i)
            {
                var ch = like[i];
                var next =
                    i != like.Length - 1
                        ? like[i + 1]
                        : default(char?);

                // A lone '%' becomes a run of any characters, with \r and \n listed explicitly
                // because '.' does not match \n by default. "%%" emits a literal '%' and skips the
                // second character.
                if (ch == '%')
                {
                    if (next == '%')
                    {
                        regex += "%";
                        ++i;
                    }
                    else
                    {
                        regex += @"(?:.|\r|\n)*";
                    }
                }
                else if (ch == '_')
                {
                    // "__" emits a literal underscore and a lone '_' becomes '.'. Every other
                    // character goes through Regex.Escape, so "a%b_c" yields "a(?:.|\r|\n)*b.c",
                    // with no anchors added here.
                    if (next == '_')
                    {
                        regex += "_";
                        ++i;
                    }
                    else
                    {
                        regex += ".";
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
