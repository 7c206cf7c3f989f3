/*
 * Holds a client secret presented as the server's OpenID Connect credential; null is rejected.
 */
namespace Seq.Features.Users.OpenIdConnect.Credentials;

sealed class ClientSecretCredential : OpenIdConnectCredential
{
	public ClientSecretCredential(string clientSecret)
	{
		ClientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));
	}

	public string ClientSecret { get; }
}
