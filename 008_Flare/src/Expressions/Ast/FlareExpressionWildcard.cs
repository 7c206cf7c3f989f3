/*
 * Wildcard kind; Undefined is the enum's default value.
 */
namespace Flare.Expressions.Ast
{
    public enum FlareExpressionWildcard
    {
        Undefined,
        Some,
        Every
    }
}
