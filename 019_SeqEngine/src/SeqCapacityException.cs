namespace Seq.Engine;

using System;

/// <summary>
/// Carries only a message and an optional inner exception. The message should name the capacity
/// that was exceeded, because nothing else records it.
/// </summary>
public class SeqCapacityException : Exception
{
    /// <summary>
    /// Exception that is thrown when Seq's capacity is exceeded.
    /// </summary>
    /// <param name="message">A message explaining the capacity that was exceeded.</param>
    public SeqCapacityException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Exception that is thrown when Seq's capacity is exceeded.
    /// </summary>
    /// <param name="message">A message explaining the capacity that was exceeded.</param>
    /// <param name="innerException">The exception that caused the error.</param>
    public SeqCapacityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
