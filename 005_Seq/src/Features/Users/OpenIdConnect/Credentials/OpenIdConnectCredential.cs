namespace Seq.Features.Users.OpenIdConnect.Credentials;

/// <summary>
/// The credentials that the Seq server itself presents to the identity provider.
/// </summary>
internal abstract class OpenIdConnectCredential
{
	/// <summary>
	/// Protected so only the credential subclasses can be created.
	/// </summary>
	protected OpenIdConnectCredential()
	{
	}
}
