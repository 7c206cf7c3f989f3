/*
 * Tracks whether the server can serve requests. A null message means available and any other
 * message says why it is not. It starts out unavailable.
 */
namespace Seq;

class ServerStatus
{
    volatile string? _unavailableMessage = "The Seq server is starting up...";

    public void SetAvailable()
    {
        _unavailableMessage = null;
    }

    public void SetUnavailable(string statusMessage)
    {
        _unavailableMessage = statusMessage;
    }

    public bool IsAvailable(out string statusMessage)
    {
        // Reads the volatile field once, so the returned flag and message come from the same value
        // even if another thread changes it meanwhile.
        var message = _unavailableMessage;
        statusMessage = message ?? "The server is available.";
        return message == null;
    }
}
