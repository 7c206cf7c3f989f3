/*
 * Exception that carries a message and can optionally wrap the exception that caused it.
 */
using System;

namespace Seq.Engine;

public class SeqUserException : Exception
{
    public SeqUserException(string message) : base(message)
    {
    }
    
    public SeqUserException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
