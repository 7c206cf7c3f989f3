/*
 * Turns query text into Superpower token results, choosing a path by the first character of each
 * lexeme. Digits lead to hex, duration or number tokens, a quote leads to strings, '@' to built-in
 * identifiers, and letters or underscore to keywords or identifiers. Anything else becomes a regex
 * or an operator. Keywords come from a fixed table compared case-insensitively, and
 * single-character operators come from a 128-entry array filled by the static constructor.
 */
using System;
using System.Collections.Generic;

namespace Flare.Queries.Tokenization
{
    internal class SqlTokenizer : Superpower.Tokenizer<SqlToken>
    {
        /// <summary>
        /// Indexed by character code below 128. Lookups check that the code is in range before
        /// indexing.
        /// </summary>
        private static readonly SqlToken[] SimpleOps = new SqlToken[128];

        /// <summary>
        /// After a token of one of these kinds, a '/' opens a regular expression. After any other
        /// token, such as an identifier or ')', it is ForwardSlash.
        /// </summary>
        private static readonly HashSet<SqlToken> PreRegexTokens = new HashSet<SqlToken>
        {
            SqlToken.And,
            SqlToken.Or,
            SqlToken.Not,
            SqlToken.LParen,
            SqlToken.LBracket,
            SqlToken.Comma,
            SqlToken.Equal,
            SqlToken.NotEqual,
            SqlToken.Like,
            SqlToken.GreaterThan,
            SqlToken.GreaterThanOrEqual,
            SqlToken.LessThan,
            SqlToken.LessThanOrEqual,
            SqlToken.In,
            SqlToken.Is
        };

        /// <summary>
        /// Any word not listed becomes an Identifier. Matching ignores case, so "SELECT" and
        /// "select" give the same token.
        /// </summary>
        private static readonly SqlKeyword[] SqlKeywords = new[]
        {
            new SqlKeyword("and", SqlToken.And),
            new SqlKeyword("as", SqlToken.As),
            new SqlKeyword("asc", SqlToken.Asc),
            new SqlKeyword("by", SqlToken.By),
            new SqlKeyword("desc", SqlToken.Desc),
            new SqlKeyword("from", SqlToken.From),
            new SqlKeyword("group", SqlToken.Group),
            new SqlKeyword("having", SqlToken.Having),
            new SqlKeyword("in", SqlToken.In),
            new SqlKeyword("is", SqlToken.Is),
            new SqlKeyword("like", SqlToken.Like),
            new SqlKeyword("limit", SqlToken.Limit),
            new SqlKeyword("not", SqlToken.Not),
            new SqlKeyword("or", SqlToken.Or),
            new SqlKeyword("order", SqlToken.Order),
            new SqlKeyword("select", SqlToken.Select),
            new SqlKeyword("where", SqlToken.Where),
            new SqlKeyword("true", SqlToken.True),
            new SqlKeyword("false", SqlToken.False),
            new SqlKeyword("null", SqlToken.Null),
            new SqlKeyword("for", SqlToken.For),
            new SqlKeyword("refresh", SqlToken.Refresh),
            new SqlKeyword("window", SqlToken.Window),
        };

        /// <summary>
        /// Fills the table used both for single-character tokens and by IsDelimiterStart to decide
        /// where a number may end.
        /// </summary>
        static SqlTokenizer()
        {
            SimpleOps['+'] = SqlToken.Plus;
            SimpleOps['-'] = SqlToken.Minus;
            SimpleOps['*'] = SqlToken.Asterisk;
            SimpleOps['/'] = SqlToken.ForwardSlash;
            SimpleOps['%'] = SqlToken.Percent;
            SimpleOps['^'] = SqlToken.Caret;
            SimpleOps['<'] = SqlToken.LessThan;
            SimpleOps['>'] = SqlToken.GreaterThan;
            SimpleOps['='] = SqlToken.Equal;
            SimpleOps[','] = SqlToken.Comma;
            SimpleOps['.'] = SqlToken.Period;
            SimpleOps['('] = SqlToken.LParen;
            SimpleOps[')'] = SqlToken.RParen;
            SimpleOps['['] = SqlToken.LBracket;
            SimpleOps[']'] = SqlToken.RBracket;
            SimpleOps['*'] = SqlToken.Asterisk;
            SimpleOps['?'] = SqlToken.QuestionMark;
        }

        /// <summary>
        /// Each branch leaves next on the first character after its token. Whitespace is then
        /// skipped before the loop tests for more input.
        /// </summary>
        protected override IEnumerable<Superpower.Model.Result<SqlToken>> Tokenize(Superpower.Model.TextSpan stringSpan, Superpower.Model.TokenizationState<SqlToken> state)
        {
            var next = SkipWhiteSpace(stringSpan);
            if (!next.HasValue) yield break;

            do
            {
                var current = next.Value;

                if (char.IsDigit(current))
                {
                    // Each parser starts afresh from the same location. For example, "0.5" fails
                    // hex at '.', fails duration for lack of a unit, and is then read by Real as a
                    // Number.
                    var hex = SqlTokenParsers.HexInteger(next.Location);
                    if (hex.HasValue)
                    {
                        next = hex.Remainder.ConsumeChar();
                        yield return Superpower.Model.Result.Value(SqlToken.HexNumber, hex.Location, hex.Remainder);
                    }
                    else
                    {
                        // A number directly followed by a unit, such as "10ms", becomes one
                        // Duration token covering both parts.
                        var duration = SqlTokenParsers.Duration(next.Location);
                        if (duration.HasValue)
                        {
                            next = duration.Remainder.ConsumeChar();
                            yield return Superpower.Model.Result.Value(SqlToken.Duration, duration.Location, duration.Remainder);
                        }
                        else
                        {
                            var real = SqlTokenParsers.Real(next.Location);
                            if (!real.HasValue) yield return Superpower.Model.Result.CastEmpty<Superpower.Model.TextSpan, SqlToken>(real);
                            else yield return Superpower.Model.Result.Value(SqlToken.Number, real.Location, real.Remainder);
                            next = real.Remainder.ConsumeChar();
                        }
                    }

                    // A token that begins with a digit must be followed by whitespace, the end of
                    // input or a SimpleOps character. "12a" yields a Number for "12", then an
                    // error expecting a digit at 'a'.
                    if (next.HasValue && !IsDelimiterStart(next.Value) && !char.IsWhiteSpace(next.Value))
                    {
                        yield return Superpower.Model.Result.Empty<SqlToken>(next.Location, new[] { "digit" });
                    }
                }
                else if (current == '\'')
                {
                    var str = SqlTokenParsers.SqlString(next.Location);
                    if (!str.HasValue) yield return Superpower.Model.Result.CastEmpty<string, SqlToken>(str);
                    next = str.Remainder.ConsumeChar();
                    yield return Superpower.Model.Result.Value(SqlToken.String, str.Location, str.Remainder);
                }
                else if (current == '@')
                {
                    // The token span starts at the '@', while the name itself begins just after
                    // it.
                    var tentativeNameStart = next.Location;
                    var identifierNameStart = next.Remainder;
                    do
                    {
                        next = next.Remainder.ConsumeChar();
                    }
                    while (next.HasValue && char.IsLetterOrDigit(next.Value));

                    // If next never moved past the '@', then no letter or digit followed it, so an
                    // error expecting a built-in identifier name is reported.
                    if (next.Location == identifierNameStart)
                    {
                        yield return Superpower.Model.Result.Empty<SqlToken>(identifierNameStart, new[] { "built-in identifier name" });
                    }
                    else
                    {
                        var identifieringCharacter = identifierNameStart.ConsumeChar().Value;

                        // A name that begins with a digit, such as "@1x", is still one token, but
                        // of kind Unsupported.
                        if (char.IsDigit(identifieringCharacter))
                        {
                            yield return Superpower.Model.Result.Value(SqlToken.Unsupported, tentativeNameStart, next.Location);
                        }
                        else
                        {
                            yield return Superpower.Model.Result.Value(SqlToken.BuiltInIdentifier, tentativeNameStart, next.Location);
                        }
                    }
                }
                else if (char.IsLetter(current) || current == '_')
                {
                    var tentativeIdStart = next.Location;
                    do
                    {
                        next = next.Remainder.ConsumeChar();
                    }
                    while (next.HasValue && (char.IsLetterOrDigit(next.Value) || next.Value == '_'));

                    // The whole run of letters, digits and underscores is checked against the
                    // keywords. "order_id" stays an Identifier, while "order" becomes Order.
                    if (TryGetKeyword(tentativeIdStart.Until(next.Location), out var keyword))
                    {
                        yield return Superpower.Model.Result.Value(keyword, tentativeIdStart, next.Location);
                    }
                    else
                    {
                        yield return Superpower.Model.Result.Value(SqlToken.Identifier, tentativeIdStart, next.Location);
                    }
                }
                else
                {
                    // A slash at the very start, or after a token in PreRegexTokens, begins a
                    // regular expression. In "a = /x/" it follows Equal, while in "a / 2" it
                    // follows an Identifier and is read as division.
                    if (current == '/' && (state.Previous == null || PreRegexTokens.Contains(state.Previous.Value.Kind)))
                    {
                        var regex = SqlTokenParsers.RegularExpression(next.Location);
                        if (!regex.HasValue) yield return Superpower.Model.Result.CastEmpty<Superpower.Model.Unit, SqlToken>(regex);
                        yield return Superpower.Model.Result.Value(SqlToken.RegularExpression, next.Location, regex.Remainder);
                        next = regex.Remainder.ConsumeChar();
                    }
                    else
                    {
                        // Two-character operators are tried before the table, so "<=" becomes one
                        // token rather than LessThan followed by Equal.
                        var compoundOp = SqlTokenParsers.CompoundOperator(next.Location);
                        if (compoundOp.HasValue)
                        {
                            yield return Superpower.Model.Result.Value(compoundOp.Value, compoundOp.Location, compoundOp.Remainder);
                            next = compoundOp.Remainder.ConsumeChar();
                        }
                        else if (current < SimpleOps.Length && SimpleOps[current] != SqlToken.None)
                        {
                            // The token spans just the current character. The range check keeps
                            // characters at or above 128 out of the array.
                            yield return Superpower.Model.Result.Value(SimpleOps[current], next.Location, next.Remainder);
                            next = next.Remainder.ConsumeChar();
                        }
                        else
                        {
                            // Any other character yields an empty result at its position and is
                            // consumed, so the loop moves on.
                            yield return Superpower.Model.Result.Empty<SqlToken>(next.Location);
                            next = next.Remainder.ConsumeChar();
                        }
                    }
                }

                // Every branch ends here, so next.Location is where the following token starts.
                next = SkipWhiteSpace(next.Location);
            } while (next.HasValue);
        }

        private static bool TryGetKeyword(Superpower.Model.TextSpan span, out SqlToken keyword)
        {
            foreach (var sqlKeyword in SqlKeywords)
            {
                if (span.EqualsValueIgnoreCase(sqlKeyword.Text))
                {
                    keyword = sqlKeyword.Token;
                    return true;
                }
            }
            
            keyword = SqlToken.None;
            return false;
        }

        /// <summary>
        /// True when the character's SimpleOps entry is not None. This lets '(' or ',' follow a
        /// number directly, while a letter may not.
        /// </summary>
        private static bool IsDelimiterStart(char ch)
        {
            return ch < SimpleOps.Length && SimpleOps[ch] != SqlToken.None;
        }
    }
}
