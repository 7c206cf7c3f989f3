namespace Flare.Expressions.Ast
{
    public enum FlareTextMatching
    {
        ExactTerm,
        ExactPhrase,
        InsensitiveTerm,
        InsensitivePhrase,
        RegularExpression,
        RegularExpressionInsensitive
    }
}
