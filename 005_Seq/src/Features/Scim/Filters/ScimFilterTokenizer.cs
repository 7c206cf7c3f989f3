/*
 * Splits a SCIM filter string into tokens using Superpower's Tokenizer base. Tokenize skips
 * whitespace between tokens and chooses a branch from each token's first character. The branches
 * cover a quoted string, one of four bracket characters, a word that becomes a keyword or an
 * attribute path, a sub-attribute starting with '.', and a number. A string that fails to parse, a
 * '.' not followed by a letter, or any other character yields one empty result and ends the
 * stream.
 */
using System;
using System.Collections.Generic;
using Superpower;
using Superpower.Model;

namespace Seq.Features.Scim.Filters;

internal sealed class ScimFilterTokenizer : Tokenizer<ScimFilterToken>
{
    static readonly Dictionary<char, ScimFilterToken> Punctuation = new()
    {
        ['('] = ScimFilterToken.LParen,
        [')'] = ScimFilterToken.RParen,
        ['['] = ScimFilterToken.LBracket,
        [']'] = ScimFilterToken.RBracket
    };

    /// <summary>
    /// Keywords match case-insensitively and only on a whole word. "EQ" becomes Eq, but "eqx" or
    /// "eq.x" stays an Attribute.
    /// </summary>
    static readonly Dictionary<string, ScimFilterToken> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eq"] = ScimFilterToken.Eq,
        ["ne"] = ScimFilterToken.Ne,
        ["co"] = ScimFilterToken.Co,
        ["sw"] = ScimFilterToken.Sw,
        ["ew"] = ScimFilterToken.Ew,
        ["gt"] = ScimFilterToken.Gt,
        ["lt"] = ScimFilterToken.Lt,
        ["ge"] = ScimFilterToken.Ge,
        ["le"] = ScimFilterToken.Le,
        ["pr"] = ScimFilterToken.Pr,
        ["and"] = ScimFilterToken.And,
        ["or"] = ScimFilterToken.Or,
        ["not"] = ScimFilterToken.Not,
        ["true"] = ScimFilterToken.True,
        ["false"] = ScimFilterToken.False,
        ["null"] = ScimFilterToken.Null
    };

    protected override IEnumerable<Result<ScimFilterToken>> Tokenize(TextSpan span)
    {
        // Empty or all-whitespace input produces no tokens.
        var next = SkipWhiteSpace(span);
        if (!next.HasValue)
            yield break;

        do
        {
            if (next.Value == '"')
            {
                // The quoted literal is parsed by ScimFilterTextParsers.String starting at the
                // opening quote. Its token spans from the quote to the parser's remainder, and a
                // parse failure is passed on as the token error.
                var str = ScimFilterTextParsers.String(next.Location);
                if (!str.HasValue)
                {
                    yield return Result.CastEmpty<string, ScimFilterToken>(str);
                    yield break;
                }

                yield return Result.Value(ScimFilterToken.String, str.Location, str.Remainder);
                next = str.Remainder.ConsumeChar();
            }
            else if (Punctuation.TryGetValue(next.Value, out var punct))
            {
                yield return Result.Value(punct, next.Location, next.Remainder);
                next = next.Remainder.ConsumeChar();
            }
            else if (char.IsAsciiLetter(next.Value))
            {
                // After the leading letter, '-', '.', ':' and '_' are allowed, so a dotted or
                // colon-qualified attribute path such as "name.familyName" is one Attribute
                // token.
                var startMaybeUnknown = next.Location;
                do
                {
                    next = next.Remainder.ConsumeChar();
                } while (next.HasValue && (char.IsAsciiLetterOrDigit(next.Value) || next.Value is '-' or '.' or ':' or '_'));

                var identText = startMaybeUnknown.Until(next.Location).ToStringValue();
                yield return Result.Value(
                    Keywords.TryGetValue(identText, out var token) ? token : ScimFilterToken.Attribute,
                    startMaybeUnknown,
                    next.Location);
            }
            else if (next.Value == '.')
            {
                // Because a word may contain '.', this branch is reached only when '.' starts a
                // token, for example after ']' in emails[type eq "work"].value.
                var start = next.Location;
                next = next.Remainder.ConsumeChar();
                // ".5", or a '.' at the end of input, yields an error that expects a sub-attribute
                // name.
                if (!next.HasValue || !char.IsAsciiLetter(next.Value))
                {
                    yield return Result.Empty<ScimFilterToken>(next.Location, ["sub-attribute name"]);
                    yield break;
                }

                // Sub-attribute names stop at '.' and ':', so ".a.b" gives two SubAttribute
                // tokens, each including its leading '.'.
                do
                {
                    next = next.Remainder.ConsumeChar();
                } while (next.HasValue && (char.IsAsciiLetterOrDigit(next.Value) || next.Value is '-' or '_'));

                yield return Result.Value(ScimFilterToken.SubAttribute, start, next.Location);
            }
            else if (next.Value == '-' || char.IsAsciiDigit(next.Value))
            {
                var startNum = next.Location;
                // Numbers are taken loosely: a run of digits, '.', 'e', 'E', '+' and '-'. So
                // "-1.5e+3" is one token, and a lone "-" also becomes a Number.
                do
                {
                    next = next.Remainder.ConsumeChar();
                } while (next.HasValue && (char.IsAsciiDigit(next.Value)
                    || next.Value is '.' or 'e' or 'E' or '+' or '-'));

                yield return Result.Value(ScimFilterToken.Number, startNum, next.Location);
            }
            else
            {
                // Any other character, such as '=', yields an error at its position with no
                // expectations listed.
                yield return Result.Empty<ScimFilterToken>(next.Location);
                yield break;
            }

            next = SkipWhiteSpace(next.Location);
        } while (next.HasValue);
    }
}
