/*
 * Unparsed Entra ID client settings, whose secret is read on demand through a delegate.
 */
namespace Seq.Features.Users.OpenIdConnect;

sealed record RawEntraIdClientSettings(
	string Authority,
	string TenantId,
	string ClientId,
	string CredentialType,
	Func<string> ReadClientSecret,
	string ClientCertificateThumbprint,
	string ClientCertificateSubject,
	string ManagedIdentityClientId);
