namespace Seq.Features.Users.OpenIdConnect.Credentials;

/// <summary>
/// Client credentials that present no credentials of the Seq server, for example a public client that
/// uses PKCE.
/// </summary>
sealed class NoCredential : OpenIdConnectCredential
{
	NoCredential()
	{
	}

	/// <summary>
	/// Single shared instance; the private constructor prevents others.
	/// </summary>
	public static NoCredential Instance { get; } = new NoCredential();
}
