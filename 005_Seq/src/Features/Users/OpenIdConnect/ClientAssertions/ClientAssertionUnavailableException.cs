namespace Seq.Features.Users.OpenIdConnect.ClientAssertions;

/// <summary>
/// The client assertion could not be produced — a certificate was not found, the managed identity
/// could not be reached, or a signed assertion file was missing.
/// </summary>
class ClientAssertionUnavailableException : Exception
{
	/// <summary>
	/// Carries the underlying cause so logs keep the original error alongside the operator-facing
	/// message.
	/// </summary>
	public ClientAssertionUnavailableException(string message, Exception? innerException = null)
		: base(message, innerException)
	{
	}
}
