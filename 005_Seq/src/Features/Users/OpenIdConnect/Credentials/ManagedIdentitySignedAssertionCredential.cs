namespace Seq.Features.Users.OpenIdConnect.Credentials;

/// <summary>
/// Attempts to request and use a client assertion from a managed identity, using the
/// `api://AzureADTokenExchange/.default` scope.
/// </summary>
sealed class ManagedIdentitySignedAssertionCredential : OpenIdConnectCredential
{
	public ManagedIdentitySignedAssertionCredential(
		string managedIdentityClientId,
		string tokenExchangeAudience)
	{
		// A blank client ID leaves it unspecified, selecting the system-assigned managed identity.
		ManagedIdentityClientId = String.IsNullOrWhiteSpace(managedIdentityClientId) ? null : managedIdentityClientId.Trim();
		// The audience is kept as given, untrimmed, and is not checked for blanks.
		TokenExchangeAudience = tokenExchangeAudience ?? throw new ArgumentNullException(nameof(tokenExchangeAudience));
	}

	/// <summary>
	/// The client ID of the user-assigned managed identity.
	/// When <see langword="null" /> the system-assigned managed identity is used.
	/// </summary>
	public string? ManagedIdentityClientId { get; }

	/// <summary>
	/// The token exchange audience to request tokens for,
	/// such as <c>api://AzureADTokenExchange/.default</c>.
	/// </summary>
	public string TokenExchangeAudience { get; }
}
