/*
 * Tracks availability as one volatile message: null means available, and any text says why not. It
 * starts out unavailable.
 */
namespace Seq.Server;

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
		// Reads the field once, so the message returned and the result always agree.
		var unavailableMessage = _unavailableMessage;
		statusMessage = unavailableMessage ?? "The server is available.";
		return unavailableMessage == null;
	}
}
