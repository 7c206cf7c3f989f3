// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Model;

namespace Superpower;

/// <summary>
/// Thrown by Parse and Tokenize when the input is not valid; the message is the syntax error.
/// </summary>
public class ParseException : Exception
{
    public ParseException(string message, Position errorPosition) : base(message)
    {
        ErrorPosition = errorPosition;
    }

    public Position ErrorPosition { get; }
}
