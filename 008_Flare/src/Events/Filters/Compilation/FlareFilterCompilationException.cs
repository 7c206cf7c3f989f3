using System;

namespace Flare.Events.Filters.Compilation;

/// <summary>
/// Defines a flare filter compilation exception.
/// </summary>
public class FlareFilterCompilationException : FlareException
{
    /// <summary>
    /// Initializes a new flare filter compilation exception.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public FlareFilterCompilationException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new flare filter compilation exception.
    /// </summary>
    /// <param name="message">The exception message.</param>
    /// <param name="innerException">The inner exception.</param>
    public FlareFilterCompilationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
