using System;
using Serilog.Events;

namespace Seq.Diagnostics.Status;

/// <summary>
/// A status update intended to be posted for the end-user.
/// </summary>
class SystemStatusMessage
{
    /// <summary>
    /// The event level: informational, warning, error, etc.
    /// </summary>
    public LogEventLevel Level { get; }

    /// <summary>
    /// The message content.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Create a new system status message.
    /// </summary>
    /// <param name="level">The event level: informational, warning, error, etc.</param>
    /// <param name="message">The message content.</param>
    public SystemStatusMessage(LogEventLevel level, string message)
    {
        Level = level;
        // Message is required so reporters can print it without a null check; the level is a value
        // type and needs no check.
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }
}
