/*
 * Splits query text into SqlToken spans for SqlExpressionParser. Tokenize skips white space and
 * then picks a branch from the next character: a digit, a quote, a letter, underscore or @, a
 * slash in regex position, or an operator. It remembers the previous token so that '/' can be told
 * apart as division or as the start of a regular expression. Any failing branch yields a single
 * empty result carrying the error and stops, so the stream ends at the first bad input.
 */
using System.Collections.Generic;
using System.Linq;
using Superpower;
using Superpower.Model;

namespace Seq.Storage.Queries.Tokenization
{
    class SqlTokenizer : Tokenizer<SqlToken>
    {
        /// <summary>
        /// Compared case-insensitively against the whole identifier text, so "Select" is the Select
        /// keyword while "selected" stays an identifier.
        /// </summary>
        static readonly SqlKeyword[] Keywords =
        {
            new SqlKeyword("and", SqlToken.And),
            new SqlKeyword("as", SqlToken.As),
            new SqlKeyword("asc", SqlToken.Asc),
            new SqlKeyword("by", SqlToken.By),
            new SqlKeyword("desc", SqlToken.Desc),
            new SqlKeyword("false", SqlToken.False),
            new SqlKeyword("for", SqlToken.For),
            new SqlKeyword("from", SqlToken.From),
            new SqlKeyword("group", SqlToken.Group),
            new SqlKeyword("having", SqlToken.Having),
            new SqlKeyword("in", SqlToken.In),
            new SqlKeyword("is", SqlToken.Is),
            new SqlKeyword("like", SqlToken.Like),
            new SqlKeyword("limit", SqlToken.Limit),
            new SqlKeyword("not", SqlToken.Not),
            new SqlKeyword("null", SqlToken.Null),
            new SqlKeyword("or", SqlToken.Or),
            new SqlKeyword("order", SqlToken.Order),
            new SqlKeyword("refresh", SqlToken.Refresh),
            new SqlKeyword("select", SqlToken.Select),
            new SqlKeyword("true", SqlToken.True),
            new SqlKeyword("where", SqlToken.Where)
        };

        /// <summary>
        /// Only single characters are listed. LessThanOrEqual, GreaterThanOrEqual and NotEqual do
        /// not appear here and are produced by CompoundOperator, which is tried first.
        /// </summary>
        static readonly Dictionary<char, SqlToken> Operators = new Dictionary<char, SqlToken>
        {
            ['+'] = SqlToken.Plus,
            ['-'] = SqlToken.Minus,
            ['*'] = SqlToken.Asterisk,
            ['/'] = SqlToken.ForwardSlash,
            ['%'] = SqlToken.Percent,
            ['^'] = SqlToken.Caret,
            ['<'] = SqlToken.LessThan,
            ['>'] = SqlToken.GreaterThan,
            ['='] = SqlToken.Equal,
            [','] = SqlToken.Comma,
            ['.'] = SqlToken.Period,
            ['('] = SqlToken.LParen,
            [')'] = SqlToken.RParen,
            ['['] = SqlToken.LBracket,
            [']'] = SqlToken.RBracket,
            ['?'] = SqlToken.QuestionMark
        };

        /// <summary>
        /// After these, or at the start, a '/' opens a regular expression rather than dividing.
        /// </summary>
        static readonly HashSet<SqlToken> PreRegexTokens = new HashSet<SqlToken>
        {
            SqlToken.And, SqlToken.Or, SqlToken.Not, SqlToken.LParen, SqlToken.LBracket, SqlToken.Comma,
            SqlToken.Equal, SqlToken.NotEqual, SqlToken.Like, SqlToken.GreaterThan, SqlToken.GreaterThanOrEqual,
            SqlToken.LessThan, SqlToken.LessThanOrEqual, SqlToken.In, SqlToken.Is, SqlToken.Where, SqlToken.Having,
            SqlToken.Select
        };

        protected override IEnumerable<Result<SqlToken>> Tokenize(TextSpan span, TokenizationState<SqlToken> state)
        {
            // Null means nothing has been read yet, so a '/' at the very start opens a regex.
            var previous = (SqlToken?)null;
            var next = SkipWhiteSpace(span);
            while (next.HasValue)
            {
                var ch = next.Value;
                var start = next.Location;
                Result<SqlToken> token;

                if (char.IsDigit(ch))
                {
                    // Hex is tried first. A duration is accepted only if no letter, digit or
                    // underscore follows it; otherwise the text is read as a real number, and if
                    // that also fails the error ends tokenization.
                    var hex = SqlTokenParsers.HexInteger(start);
                    var duration = SqlTokenParsers.Duration(start);
                    if (hex.HasValue)
                        token = Result.Value(SqlToken.HexNumber, start, hex.Remainder);
                    else if (duration.HasValue && !IsIdentifierChar(duration.Remainder))
                        token = Result.Value(SqlToken.Duration, start, duration.Remainder);
                    else
                    {
                        var real = SqlTokenParsers.Real(start);
                        if (!real.HasValue) { yield return Result.CastEmpty<TextSpan, SqlToken>(real); yield break; }
                        token = Result.Value(SqlToken.Number, start, real.Remainder);
                    }
                }
                else if (ch == '\'')
                {
                    // SqlString consumes the whole quoted literal; if it fails, for example when
                    // the literal is unterminated, its error is returned.
                    var str = SqlTokenParsers.SqlString(start);
                    if (!str.HasValue) { yield return Result.CastEmpty<string, SqlToken>(str); yield break; }
                    token = Result.Value(SqlToken.String, start, str.Remainder);
                }
                else if (ch == '@' || char.IsLetter(ch) || ch == '_')
                {
                    // For '@' the scan starts after the prefix, so the check below can find an
                    // empty name. Letters and '_' are identifier characters themselves, so only a
                    // lone '@' reaches that error.
                    var end = ch == '@' ? next.Remainder : start;
                    var identifier = end;
                    while (IsIdentifierChar(end))
                        end = end.ConsumeChar().Remainder;
                    if (end.Position.Absolute == identifier.Position.Absolute)
                    {
                        yield return Result.Empty<SqlToken>(start, "the `@` prefix must be followed by a property name");
                        yield break;
                    }

                    var text = start.Until(end);
                    // Names starting with '@' are never keywords; they become BuiltInIdentifier
                    // with the '@' kept in the span, and the parser strips it.
                    var keyword = ch == '@' ? (SqlKeyword?)null : Keywords.Cast<SqlKeyword?>().FirstOrDefault(k => text.EqualsValueIgnoreCase(k.Value.Text));
                    token = Result.Value(keyword?.Token ?? (ch == '@' ? SqlToken.BuiltInIdentifier : SqlToken.Identifier), start, end);
                }
                else if (ch == '/' && (previous == null || PreRegexTokens.Contains(previous.Value)))
                {
                    var regex = SqlTokenParsers.RegularExpression(start);
                    if (!regex.HasValue) { yield return Result.CastEmpty<Unit, SqlToken>(regex); yield break; }
                    token = Result.Value(SqlToken.RegularExpression, start, regex.Remainder);
                }
                else
                {
                    // Compound operators are tried before single characters so that two-character
                    // forms win.
                    var compound = SqlTokenParsers.CompoundOperator(start);
                    if (compound.HasValue)
                        token = compound;
                    else if (Operators.TryGetValue(ch, out var op))
                        token = Result.Value(op, start, next.Remainder);
                    else
                    {
                        yield return Result.Empty<SqlToken>(start, $"unexpected `{ch}`");
                        yield break;
                    }
                }

                // Recorded for the regex-or-division decision on the next '/'.
                previous = token.Value;
                yield return token;
                next = SkipWhiteSpace(token.Remainder);
            }
        }

        /// <summary>
        /// Looks at the next character without moving the caller's span; false at the end of input.
        /// </summary>
        static bool IsIdentifierChar(TextSpan span)
        {
            var next = span.ConsumeChar();
            return next.HasValue && (char.IsLetterOrDigit(next.Value) || next.Value == '_');
        }
    }
}
