/*
 * Text comparison modes: exact, insensitive, or regular expression, optionally insensitive.
 */
namespace Seq.Engine.Expressions.Ast;

public enum SeqTextMatching
{
    Exact,
    Insensitive,
    RegularExpression,
    RegularExpressionInsensitive
}
