/*
 * Pairs a keyword's text with its token; null text throws ArgumentNullException.
 */
namespace Seq.Engine.Expressions.Tokenization;

readonly struct SeqKeyword
{
    public string Text { get; }
    public SeqExpressionToken Token { get; }

    public SeqKeyword(string text, SeqExpressionToken token)
    {
        Text = text ?? throw new ArgumentNullException(nameof(text));
        Token = token;
    }
}
