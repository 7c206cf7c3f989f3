/*
 * Token parsers for the expression tokenizer's token kinds: one that takes any single token, and a
 * kind matcher that reuses the library's own expectation text.
 */
using System;
using Seq.Engine.Expressions.Tokenization;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;

namespace Seq.Engine.Util.Superpower;

static class TokenExt
{
    public static TokenListParser<TKind, Token<TKind>> Any<TKind>() =>
        static i => i.ConsumeToken();

    public static TokenListParser<SeqExpressionToken, Token<SeqExpressionToken>> EqualTo(SeqExpressionToken kind)
    {
        // Runs the library's Token.EqualTo once against an empty token list only to capture the
        // expectations it reports, throwing at construction if none come back; a mismatch then
        // fails at input with those same expectations.
        var noToken = Token.EqualTo(kind)(new(Array.Empty<Token<SeqExpressionToken>>()));
        if (noToken.Expectations is not { } expectations) throw new InvalidOperationException("Expected the default `Token` parser to report expectations.");
        
        return input =>
        {
            var token = input.ConsumeToken();
            return token.HasValue && token.Value.Kind == kind ? token : TokenListParserResult.Empty<SeqExpressionToken, Token<SeqExpressionToken>>(input, expectations);
        };
    }
}
