/*
 * Names the token sets; Undefined comes first, so it is the default value.
 */
namespace Flare.Expressions.Tokenization;

public enum TokenSet
{
    Undefined,
    Filter,
    Query
}
