using System;

namespace Seq.Server.Features.Diagnostics.ServerStatus;

/// <summary>
/// A source of a <see cref="ServerStatusMessage"/>.
/// </summary>
abstract class ServerStatusMessageProvider : IServerStatusMessageProvider
{
    /// <summary>
    /// Volatile so a message set or reset on one thread is seen by readers on another; only whole
    /// references are swapped, so no lock is needed.
    /// </summary>
    volatile ServerStatusMessage? _message;

    /// <summary>
    /// Attach a message for end-users.
    /// </summary>
    /// <param name="serverStatusMessage">The message to attach.</param>
    public void SetServerStatusMessage(ServerStatusMessage serverStatusMessage)
    {
        _message = serverStatusMessage ?? throw new ArgumentNullException(nameof(serverStatusMessage));
    }

    /// <summary>
    /// Reset any existing message.
    /// </summary>
    public void Reset()
    {
        _message = null;
    }
    
    /// <summary>
    /// Get the current server status message, if any.
    /// </summary>
    /// <param name="serverStatusMessage">If a message is set, this will contain its content.</param>
    /// <returns>True if a message is set; otherwise, false.</returns>
    public bool TryGetServerStatusMessage(out ServerStatusMessage? serverStatusMessage)
    {
        // Read the field once, so a concurrent Reset can't make this return true with a null
        // message.
        serverStatusMessage = _message;
        return serverStatusMessage != null;
    }
}
