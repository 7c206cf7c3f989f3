// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Model;

namespace Superpower.Tokenizers;

/// <summary>
/// Builds a tokenizer from text parsers: at each position the first recognizer that matches
/// gives the next token, or, for an ignored one, is skipped.
/// </summary>
public class TokenizerBuilder<TKind>
{
    readonly List<(TextParser<TextSpan> Parser, TKind Kind, bool Ignored)> _recognizers = new();

    public TokenizerBuilder<TKind> Ignore<U>(TextParser<U> parser)
    {
        _recognizers.Add((Parsers.Span.MatchedBy(parser), default!, true));
        return this;
    }

    public TokenizerBuilder<TKind> Match<U>(TextParser<U> parser, TKind kind)
    {
        _recognizers.Add((Parsers.Span.MatchedBy(parser), kind, false));
        return this;
    }

    public Tokenizer<TKind> Build() => new RecognizerTokenizer(_recognizers.ToArray());

    sealed class RecognizerTokenizer((TextParser<TextSpan> Parser, TKind Kind, bool Ignored)[] recognizers) : Tokenizer<TKind>
    {
        protected override IEnumerable<Result<TKind>> Tokenize(TextSpan span)
        {
            var remainder = span;
            while (!remainder.IsAtEnd)
            {
                var recognized = recognizers
                    .Select(r => (r.Kind, r.Ignored, Result: r.Parser(remainder)))
                    .FirstOrDefault(r => r.Result.HasValue && r.Result.Remainder != remainder);
                if (recognized.Result.HasValue)
                {
                    if (!recognized.Ignored)
                        yield return Result.Value(recognized.Kind, remainder, recognized.Result.Remainder);
                    remainder = recognized.Result.Remainder;
                }
                else
                {
                    yield return Result.Empty<TKind>(remainder);
                    yield break;
                }
            }
        }
    }
}
