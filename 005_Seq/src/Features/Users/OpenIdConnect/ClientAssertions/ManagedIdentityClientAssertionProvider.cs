/*
 * Obtains a client assertion by requesting a managed identity token through MSAL for the
 * configured token exchange audience. The constructor selects the system-assigned identity when no
 * client id is set, otherwise the user-assigned one, and builds the MSAL application once. Each
 * call requests a token and logs its source and expiry. The access token is returned as the
 * assertion, and MSAL failures are rethrown with the identity described.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.AppConfig;
using Seq.Features.Users.OpenIdConnect.Credentials;

namespace Seq.Features.Users.OpenIdConnect.ClientAssertions;

/// <summary>
/// Obtains a client assertion from a managed identity, for the configured token exchange audience,
/// such as <c>api://AzureADTokenExchange/.default</c>.
/// </summary>
sealed class ManagedIdentityClientAssertionProvider : IClientAssertionProvider
{
	readonly IManagedIdentityApplication _application;
	readonly string _tokenExchangeAudience;
	/// <summary>
	/// A readable name for the identity, used in both the debug log and the error message.
	/// </summary>
	readonly string _identityDescription;
	public ManagedIdentityClientAssertionProvider(ManagedIdentitySignedAssertionCredential credential)
	{
		if (credential == null)
			throw new ArgumentNullException(nameof(credential));

		var id = credential.ManagedIdentityClientId == null
			? ManagedIdentityId.SystemAssigned
			: ManagedIdentityId.WithUserAssignedClientId(credential.ManagedIdentityClientId);

		_identityDescription = credential.ManagedIdentityClientId == null
			? "the system-assigned managed identity"
			: $"user-assigned managed identity {credential.ManagedIdentityClientId}";

		// Built once per provider and reused for every assertion request.
		_application = ManagedIdentityApplicationBuilder.Create(id).Build();
		_tokenExchangeAudience = credential.TokenExchangeAudience;
	}

	public async Task<string> GetClientAssertionAsync(string tokenEndpoint, CancellationToken cancellationToken)
	{
		try
		{
			var result = await _application
				.AcquireTokenForManagedIdentity(_tokenExchangeAudience)
				.ExecuteAsync(cancellationToken);

			Serilog.Log.Debug(
				"Acquired a client assertion from {ManagedIdentity} for {TokenExchangeAudience} (source {TokenSource}, expires {ExpiresOn})",
				_identityDescription, _tokenExchangeAudience,
				result.AuthenticationResultMetadata.TokenSource,
				result.ExpiresOn);

			// The managed identity's access token itself serves as the client assertion.
			return result.AccessToken;
		}
		catch (MsalException ex)
		{
			throw new ClientAssertionUnavailableException(
				$"Seq could not obtain a signed assertion from {_identityDescription} for {_tokenExchangeAudience} ({ex.ErrorCode}); check that the identity is assigned to this host.", ex);
		}
	}
}
