/*
 * Defines the token kinds of a signal expression: identifiers, comma and tilde operators, and
 * parentheses.
 */
using Superpower.Display;

namespace Seq.Features.Signals;

enum SignalExpressionToken
{
    Id,
    
    [Token(Category = "operator", Example = ",")]
    Comma,

    [Token(Category = "operator", Example = "~")]
    Tilde,

    [Token(Example = "(")]
    LParen,

    [Token(Example = ")")]
    RParen,
}
