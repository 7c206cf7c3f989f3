/*
 * A recursive-descent parser. Tokenize splits the text into punctuation and id tokens, and
 * ParseIntersection and ParseOperand then walk the tokens through one position shared by ref. A
 * union is recognised only inside parentheses, so a top-level "a~b" fails with an unexpected `~`.
 * Every error is an ArgumentException that quotes the whole source text.
 */
using System;
using System.Collections.Generic;
using Seq.Data.Signals.Expressions;

namespace Seq.Features.Signals;

/// <summary>
/// Reads the link text form that ToUriParameterValue writes: signal ids joined by commas intersect,
/// and ids or groups joined by "~" inside parentheses form a union; commas bind tighter than "~".
/// For example, "a,(b~c)" is a Intersect (b Union c).
/// </summary>
static class SignalExpressionParser
{
    public static SignalExpression ParseExpression(string signalExpression)
    {
        if (signalExpression == null) throw new ArgumentNullException(nameof(signalExpression));

        var tokens = Tokenize(signalExpression);
        var position = 0;
        var result = ParseIntersection(signalExpression, tokens, ref position);
        // Leftover tokens mean the input continued past one expression, as in "a)" or "a b", and
        // the first one left over is named.
        if (position != tokens.Count)
            throw Invalid(signalExpression, $"unexpected `{tokens[position].Text}`");
        return result;
    }

    static SignalExpression ParseIntersection(string source, List<(SignalExpressionToken Kind, string Text)> tokens, ref int position)
    {
        var result = ParseOperand(source, tokens, ref position);
        // Intersection is left-associative: "a,b,c" becomes (a Intersect b) Intersect c.
        while (position < tokens.Count && tokens[position].Kind == SignalExpressionToken.Comma)
        {
            position++;
            result = new BinarySignalExpression(SignalExpressionOperator.Intersect, result, ParseOperand(source, tokens, ref position));
        }
        return result;
    }

    static SignalExpression ParseOperand(string source, List<(SignalExpressionToken Kind, string Text)> tokens, ref int position)
    {
        // This is reached for empty input or a trailing comma, as in "a,".
        if (position == tokens.Count)
            throw Invalid(source, "a signal id or `(` was expected at the end");

        // The token is consumed before its kind is checked, so the error below names the token
        // just read.
        var (kind, text) = tokens[position++];
        if (kind == SignalExpressionToken.Id)
            return new ConcreteSignalExpression(text);

        if (kind != SignalExpressionToken.LParen)
            throw Invalid(source, $"unexpected `{text}`");

        // Each side of a union is a full intersection, so "(a,b~c)" is (a Intersect b) Union c.
        var result = ParseIntersection(source, tokens, ref position);
        while (position < tokens.Count && tokens[position].Kind == SignalExpressionToken.Tilde)
        {
            position++;
            result = new BinarySignalExpression(SignalExpressionOperator.Union, result, ParseIntersection(source, tokens, ref position));
        }

        // This fails when tokens run out, as in "(a~b", or when some other token follows, as in
        // "(a b)".
        if (position == tokens.Count || tokens[position].Kind != SignalExpressionToken.RParen)
            throw Invalid(source, "`)` was expected");
        position++;
        return result;
    }

    static List<(SignalExpressionToken Kind, string Text)> Tokenize(string source)
    {
        var tokens = new List<(SignalExpressionToken, string)>();
        for (var i = 0; i < source.Length;)
        {
            var ch = source[i];
            if (char.IsWhiteSpace(ch))
            {
                i++;
                continue;
            }

            // Whitespace only separates tokens, and each of the four punctuation characters is a
            // token of its own.
            SignalExpressionToken? punctuation = ch switch
            {
                ',' => SignalExpressionToken.Comma,
                '~' => SignalExpressionToken.Tilde,
                '(' => SignalExpressionToken.LParen,
                ')' => SignalExpressionToken.RParen,
                _ => null
            };

            if (punctuation != null)
            {
                tokens.Add((punctuation.Value, ch.ToString()));
                i++;
                continue;
            }

            var start = i;
            // An id runs until whitespace or punctuation, so every other character, such as a dash
            // or a quote, belongs to it.
            while (i < source.Length && !char.IsWhiteSpace(source[i]) && source[i] is not (',' or '~' or '(' or ')'))
                i++;
            tokens.Add((SignalExpressionToken.Id, source[start..i]));
        }

        return tokens;
    }

    static ArgumentException Invalid(string source, string problem) =>
        new($"The signal expression `{source}` is invalid: {problem}.");
}
