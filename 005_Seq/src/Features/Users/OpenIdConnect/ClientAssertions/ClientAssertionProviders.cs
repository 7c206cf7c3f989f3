/*
 * Selects the assertion provider that matches a configured credential's runtime type. The client
 * id and certificate store are passed on only to the certificate-based providers.
 */
using Seq.Engine.Certificates;
using Seq.Features.Users.OpenIdConnect.Credentials;

namespace Seq.Features.Users.OpenIdConnect.ClientAssertions;

static class ClientAssertionProviders
{
	/// <summary>
	/// The standard OAuth value for client_assertion_type when the assertion is a JWT bearer token.
	/// </summary>
	public const string JwtBearerClientAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";

	public static IClientAssertionProvider Create(OpenIdConnectCredential credential, string clientId, IFilesystemCertificateStore certificateStore)
	{
		switch (credential)
		{
			case ManagedIdentitySignedAssertionCredential managedIdentity:
				return new ManagedIdentityClientAssertionProvider(managedIdentity);
			case SignedAssertionFileCredential signedAssertionFile:
				return new FileClientAssertionProvider(signedAssertionFile);
			case ClientCertificateFileCredential certificateFile:
				return CertificateClientAssertionProvider.FromFile(clientId, certificateFile, certificateStore);
			case ClientCertificateThumbprintCredential thumbprint:
				return CertificateClientAssertionProvider.FromThumbprint(clientId, thumbprint);
			case ClientCertificateSubjectCredential subject:
				return CertificateClientAssertionProvider.FromSubject(clientId, subject);
			// Credentials of any type not matched above, such as a client secret or no credential,
			// reach this branch and are rejected.
			default:
				throw new NotSupportedException($"Credential type {credential.GetType().Name} is not supported.");
		}
	}
}
