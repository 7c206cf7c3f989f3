/*
 * Exception type deriving from FlareUserException; both constructors pass the message, and
 * optionally a wrapped inner exception, straight to the base.
 */
using System;

namespace Flare.Expressions.Compilation;

public class FlareFilterCompilationException : FlareUserException
{
    public FlareFilterCompilationException(string message) : base(message)
    {
    }

    public FlareFilterCompilationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
