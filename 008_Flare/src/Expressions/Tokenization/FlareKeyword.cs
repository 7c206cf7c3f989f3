/*
 * Pairs a keyword's text, which may not be null, with the token kind emitted when a word matches
 * it.
 */
namespace Flare.Expressions.Tokenization;

readonly struct FlareKeyword
{
    public string Text { get; }
    public FlareExpressionToken Token { get; }

    public FlareKeyword(string text, FlareExpressionToken token)
    {
        Text = text ?? throw new ArgumentNullException(nameof(text));
        Token = token;
    }
}
