namespace Flare.Expressions.Ast
{
    public enum FlareTextMatching
    {
        /// <summary>
        /// Case-sensitive text without whitespace, <c>@"word"</c>.
        /// </summary>
        ExactTerm,

        /// <summary>
        /// Case-sensitive text with whitespace, <c>@"some words"</c>.
        /// </summary>
        ExactPhrase,

        /// <summary>
        /// Case-insensitive text, <c>"some words"</c>.
        /// </summary>
        Insensitive,

        RegularExpression,
        RegularExpressionInsensitive
    }
}
