using System.Net;
using Seq.Data.Users;
using Seq.Engine.Util.Superpower;
using Seq.Web.Scim;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;

namespace Seq.Features.Scim.Filters;

static class ScimFilterParser
{
    const string SchemaUriPrefix = "urn:ietf:params:scim:schemas:core:2.0:User:";
    const uint MaximumFilterDepth = 16;

    static readonly ScimFilterTokenizer Tokenizer = new();

    static TokenListParser<ScimFilterToken, Token<ScimFilterToken>> AttrPath(string attributeName)
    {
        // The attribute name match is case-insensitive per RFC 7644 section 3.4.2.2.
        return Token.EqualTo(ScimFilterToken.Attribute)
            .Where(token => Unqualify(token.ToStringValue()).Equals(attributeName, StringComparison.OrdinalIgnoreCase))
            .Named($"`{attributeName}`");
    }

    // Strips the core User schema URI prefix from a fully-qualified attribute path.
    static string Unqualify(string attrPath)
    {
        if (!attrPath.StartsWith(SchemaUriPrefix, StringComparison.OrdinalIgnoreCase))
            return attrPath;

        // Only the prefix is removed. For `urn:ietf:params:scim:schemas:core:2.0:User:userName`
        // this gives `userName`. A path with another schema prefix is returned unchanged, so
        // AttrPath will not match it.
        return attrPath.Substring(SchemaUriPrefix.Length);
    }

    // Sub-attribute names within a value filter are matched case-insensitively,
    // without a schema prefix.
    static TokenListParser<ScimFilterToken, Token<ScimFilterToken>> SubAttrName(string attributeName)
    {
        return Token.EqualTo(ScimFilterToken.Attribute)
            .Where(token => token.ToStringValue().Equals(attributeName, StringComparison.OrdinalIgnoreCase))
            .Named($"`{attributeName}`");
    }

    // The filter source text between an open and close bracket token, with the
    // surrounding whitespace trimmed. The tokenizer splits the filter text into
    // short token spans, so the original text between the brackets is recovered
    // using their absolute offsets within the filter source.
    static string Between(Token<ScimFilterToken> open, Token<ScimFilterToken> close)
    {
        // The token spans all share the same source string, so one substring recovers the original
        // text, spacing and escapes included.
        string source = open.Span.Source!;
        // The bracket token is one character wide, so the filter text starts one past its absolute
        // offset. In `emails[type eq "work"]` the `[` is at 6, so the text starts at 7.
        int start = open.Position.Absolute + 1;
        int length = close.Position.Absolute - start;

        return source.Substring(start, length).Trim();
    }

    public static Func<User, bool> ParseUserFilter(string filter)
    {
        try
        {
            var tokens = Tokenizer.Tokenize(filter);
            // AtEnd on Filter makes the whole token list match a single `userName` or `externalId`
            // equality test. Anything after it, such as `and ...`, fails here and is reported as
            // invalidFilter.
            return Filter.Parse(tokens);
        }
        catch (ParseException ex)
        {
            // A ParseException is turned into a 400 invalidFilter response, with the parser's
            // message appended after the fixed hint.
            throw new ScimException(HttpStatusCode.BadRequest, "invalidFilter",
                "Only `userName eq \"...\"` and `externalId eq \"...\"` filters are supported. " + ex.Message);
        }
    }

    public static ScimPatchPath ParsePatchPath(string path)
    {
        try
        {
            var tokens = Tokenizer.Tokenize(path);
            return PatchPath.Parse(tokens);
        }
        catch (ParseException ex)
        {
            // Path errors are reported as invalidPath, not invalidFilter, and the response repeats
            // the path as it was given.
            throw new ScimException(HttpStatusCode.BadRequest, "invalidPath",
                $"The path `{path}` is not a valid attribute path. " + ex.Message);
        }
    }

    public static ScimEmailFilter ParseEmailFilter(string filter)
    {
        try
        {
            var tokens = Tokenizer.Tokenize(filter);
            return EmailsValFilter.Parse(tokens);
        }
        catch (ParseException ex)
        {
            throw new ScimException(HttpStatusCode.BadRequest, "invalidFilter",
                "Only `type`, `value`, and `primary` equality tests, joined by `and`, are supported in `emails` filters. " + ex.Message);
        }
    }

    static readonly TokenListParser<ScimFilterToken, string> CompValue =
        Token.EqualTo(ScimFilterToken.String).Apply(ScimFilterTextParsers.String);

    static readonly TokenListParser<ScimFilterToken, string> EqualToCompValue =
        Token.EqualTo(ScimFilterToken.Eq).IgnoreThen(CompValue);

    static readonly TokenListParser<ScimFilterToken, Func<User, bool>> UserNameEqual =
        AttrPath("userName").IgnoreThen(EqualToCompValue)
            .Select(value => value.Trim())
            .Select(value => (Func<User, bool>)(user => value.Equals(user.Username, StringComparison.OrdinalIgnoreCase)));

    static readonly TokenListParser<ScimFilterToken, Func<User, bool>> ExternalIdEqual =
        AttrPath("externalId").IgnoreThen(EqualToCompValue)
            .Select(value => value.Trim())
            .Select(value => (Func<User, bool>)(user => string.Equals(value, user.ScimExternalId, StringComparison.Ordinal)));

    // A SCIM filter can be recursive per https://tools.ietf.org/html/rfc7644#section-3.4.2.2, but we only implement the following
    // https://scim.cloud/#filtering
    static readonly TokenListParser<ScimFilterToken, Func<User, bool>> Filter =
        UserNameEqual
            .Or(ExternalIdEqual)
            .AtEnd();

    // Per RFC 7643 section 4.1.2 the `emails` multi-valued attribute has sub-attributes
    // `type`, `value` and `primary`; a value filter may test any of these.
    static readonly TokenListParser<ScimFilterToken, bool> BooleanCompValue =
        Token.EqualTo(ScimFilterToken.True).Value(true)
            .Or(Token.EqualTo(ScimFilterToken.False).Value(false));

    static readonly TokenListParser<ScimFilterToken, (string name, Func<ScimEmailFilter, ScimEmailFilter> apply)> EmailsAttrExp =
        SubAttrName("type").IgnoreThen(EqualToCompValue)
            .Select(value => ("type", (Func<ScimEmailFilter, ScimEmailFilter>)(filter => filter with { Type = value })))
            .Or(SubAttrName("value").IgnoreThen(EqualToCompValue)
                .Select(value => ("value", (Func<ScimEmailFilter, ScimEmailFilter>)(filter => filter with { Value = value.Trim() }))))
            .Or(SubAttrName("primary").IgnoreThen(Token.EqualTo(ScimFilterToken.Eq)).IgnoreThen(BooleanCompValue)
                .Select(value => ("primary", (Func<ScimEmailFilter, ScimEmailFilter>)(filter => filter with { Primary = value }))));

    // The bracketed filter of an `emails` value path: tests on `type`, `value` and/or
    // `primary`, joined by `and`. Each test may appear at most once.
    static readonly TokenListParser<ScimFilterToken, ScimEmailFilter> EmailsValFilter =
        EmailsAttrExp.AtLeastOnceDelimitedBy(Token.EqualTo(ScimFilterToken.And))
            .Where(tests => tests.Select(test => test.name).Distinct().Count() == tests.Length,
                "each sub-attribute to be tested at most once")
            .Select(tests => tests.Aggregate(new ScimEmailFilter(null, null, null), (filter, test) => test.apply(filter)))
            .AtEnd();

    // Comparison operator - `eq` is `Eq` token, `ne` is `Ne`, etc
    static readonly TokenListParser<ScimFilterToken, Token<ScimFilterToken>> AnyCompareOp =
        Token.Matching((ScimFilterToken kind) => kind is
            ScimFilterToken.Eq or ScimFilterToken.Ne or ScimFilterToken.Co or ScimFilterToken.Sw or ScimFilterToken.Ew or
            ScimFilterToken.Gt or ScimFilterToken.Lt or ScimFilterToken.Ge or ScimFilterToken.Le, "operator");

    // Comparison value - `eq "text"`, `eq 42`, `eq false`, `eq null`, etc
    static readonly TokenListParser<ScimFilterToken, Token<ScimFilterToken>> AnyCompValue =
        Token.EqualTo(ScimFilterToken.String)
            .Or(Token.EqualTo(ScimFilterToken.Number).Where(token => ScimFilterTextParsers.Number.AtEnd()(token.Span).HasValue, "a valid number"))
            .Or(Token.EqualTo(ScimFilterToken.True))
            .Or(Token.EqualTo(ScimFilterToken.False))
            .Or(Token.EqualTo(ScimFilterToken.Null));

    // The general filter grammar yields true when the filter is a lone value path,
    // which is not accepted as the filter inside another value path.
    static readonly TokenListParser<ScimFilterToken, bool> AnyValFilter =
        Parse.Ref(() => AnyFilter)
            .Where(isLoneValuePath => isLoneValuePath is false, "a value filter rather than a value path");

    /// <summary>
    /// AnyFilterTerm only checks syntax and tracks whether the term is a value path. It builds no
    /// predicate, so this grammar can validate patch path filters it cannot evaluate.
    /// </summary>
    static readonly TokenListParser<ScimFilterToken, bool> AnyFilterTerm =
        Token.EqualTo(ScimFilterToken.Attribute)
            .SelectMany(attribute =>
                // `attribute pr`
                Token.EqualTo(ScimFilterToken.Pr).Value(false)
                    // `attribute eq|ne|co|sw|ew|gt|lt|ge|le value`
                    .Or(AnyCompareOp.IgnoreThen(AnyCompValue).Value(false))
                    // `attribute[ { valFilter } ]`
                    .Or(Token.EqualTo(ScimFilterToken.LBracket).IgnoreThen(AnyValFilter).IgnoreThen(Token.EqualTo(ScimFilterToken.RBracket)).Value(true)),
                    (attribute, isValuePath) => isValuePath)
            // `[not] ( filter )`
            .Or(Token.EqualTo(ScimFilterToken.Not).OptionalOrDefault(default(Token<ScimFilterToken>))
                .SelectMany(negation => Token.EqualTo(ScimFilterToken.LParen), (negation, open) => (negation, open))
                .SelectMany(a => Parse.Ref(() => AnyFilter), (a, isLoneValuePath) => (a, isLoneValuePath))
                .SelectMany(a => Token.EqualTo(ScimFilterToken.RParen), (a, close) => a.isLoneValuePath));

    /// <summary>
    /// Yields true only when the filter is exactly one term and that term is a value path.
    /// `emails[type eq "work"]` gives true; `a pr and b[c pr]` gives false. AnyValFilter uses this
    /// to turn down a bare value path nested inside brackets.
    /// </summary>
    static readonly TokenListParser<ScimFilterToken, bool> AnyFilter =
        AnyFilterTerm.AtLeastOnceDelimitedBy(Token.EqualTo(ScimFilterToken.And).Or(Token.EqualTo(ScimFilterToken.Or)))
            .Select(terms => terms is [var term] && term)
            .ToMaximumDepth(MaximumFilterDepth);

    // An attribute path, optionally followed by a bracketed value filter and a
    // sub-attribute, e.g. `emails[type eq "work"].value`.
    static readonly TokenListParser<ScimFilterToken, ScimPatchPath> PatchPath =
        Token.EqualTo(ScimFilterToken.Attribute)
            .Select(token => Unqualify(token.ToStringValue()))
            .SelectMany(attribute =>
                // `foo[bar eq "baz"].subAttr`, `foo[bar eq "baz"]`
                Token.EqualTo(ScimFilterToken.LBracket)
                    .SelectMany(open => AnyValFilter, (open, a) => (open, a))
                    .SelectMany(a => Token.EqualTo(ScimFilterToken.RBracket), (a, close) => (a.open, close))
                    .SelectMany(a => Token.EqualTo(ScimFilterToken.SubAttribute).Select(token => token.ToStringValue().Substring(1)).OptionalOrDefault(null),
                        (a, subAttr) => new ScimPatchPath(attribute, Between(a.open, a.close), subAttr))
                    // `foo`
                    .OptionalOrDefault(new ScimPatchPath(attribute, null, null)),
                (attribute, path) => path)
            .AtEnd();
}
