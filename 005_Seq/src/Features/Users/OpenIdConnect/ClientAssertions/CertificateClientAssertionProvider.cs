/*
 * Builds the signed JWT client assertion for an identity provider that authenticates the client by
 * certificate. Three factory methods choose where the certificate chain comes from: a bundle file
 * in the certificates folder, or the Windows stores searched by thumbprint or by subject. Each
 * factory wraps its lookup in a loader delegate that turns lookup failures into
 * ClientAssertionUnavailableException. GetClientAssertionAsync runs that loader on every call, so
 * certificates are reloaded each time and disposed after the token is built. CreateAssertion picks
 * the signing certificate, requires an RSA key and signs a short-lived RS256 token that carries
 * the chain in its x5c header.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Seq.Engine.Certificates;
using Seq.Features.Certificates;
using Seq.Features.Users.OpenIdConnect.Credentials;

namespace Seq.Features.Users.OpenIdConnect.ClientAssertions;

/// <summary>
/// Produces the <c>client_assertion</c> for an identity provider that uses a certificate as client
/// credentials. The assertion is a signed JSON Web Token whose header carries the certificate chain,
/// and whose audience is the token endpoint.
/// </summary>
sealed class CertificateClientAssertionProvider : IClientAssertionProvider
{
	/// <summary>
	/// Each assertion expires five minutes after it is issued.
	/// </summary>
	static readonly TimeSpan AssertionLifetime = TimeSpan.FromMinutes(5);

	readonly string _clientId;
	/// <summary>
	/// Invoked once per assertion; the caller owns the returned certificates and must dispose them.
	/// </summary>
	readonly Func<X509Certificate2Collection> _loadCertificates;

	CertificateClientAssertionProvider(string clientId, Func<X509Certificate2Collection> loadCertificates)
	{
		// A null, empty or whitespace client id is rejected at construction, not when the
		// assertion is built.
		_clientId = !String.IsNullOrWhiteSpace(clientId) ? clientId : throw new ArgumentException("A client id is required.", nameof(clientId));
		_loadCertificates = loadCertificates ?? throw new ArgumentNullException(nameof(loadCertificates));
	}

	/// <summary>
	/// Uses the certificate bundle that has been exported to a file in the Seq server's certificates
	/// folder, with the file name prefix.
	/// </summary>
	public static CertificateClientAssertionProvider FromFile(string clientId, ClientCertificateFileCredential credential, IFilesystemCertificateStore certificateStore)
	{
		if (credential == null)
			throw new ArgumentNullException(nameof(credential));
		if (certificateStore == null)
			throw new ArgumentNullException(nameof(certificateStore));

		return new CertificateClientAssertionProvider(
			clientId,
			loadCertificates: () =>
			{
				// Looks up a .pfx or .pem bundle whose file name starts with the configured
				// prefix; if none is found, the error names both patterns.
				if (!certificateStore.TryGetCertificateBundleByPrefix(credential.FileNamePrefix, out var bundle))
				{
					throw new ClientAssertionUnavailableException(
						$"No {credential.FileNamePrefix}*.pfx or {credential.FileNamePrefix}*.pem client certificate file was found in the Seq server's certificates folder.");
				}

				// Only cryptographic load errors are translated into an unavailable-assertion
				// message that names the file; other exceptions propagate unchanged.
				try
				{
					return bundle.GetCertificateChain();
				}
				catch (System.Security.Cryptography.CryptographicException ex)
				{
					throw new ClientAssertionUnavailableException(
						$"Seq could not load the client certificate from {Path.GetFileName(bundle.Filename)}; check that the file is a valid certificate bundle protected by the server's default certificate password, if any.", ex);
				}
			});
	}

	/// <summary>
	/// Searches the LocalMachine and CurrentUser Personal certificate stores for a certificate with the
	/// configured thumbprint.
	/// </summary>
	public static CertificateClientAssertionProvider FromThumbprint(string clientId, ClientCertificateThumbprintCredential credential)
	{
		if (credential == null)
			throw new ArgumentNullException(nameof(credential));

		return FromWindowsStore(clientId, () =>
			WindowsCertificateStore.FindByThumbprint(credential.Thumbprint)
				?? throw new ClientAssertionUnavailableException(
					$"No certificate with thumbprint {credential.Thumbprint} was found in the LocalMachine or CurrentUser Personal certificate store."));
	}

	/// <summary>
	/// Searches the LocalMachine and CurrentUser Personal certificate stores for a currently-valid certificate
	/// with a private key and the configured subject — its common name or full distinguished name.
	/// </summary>
	public static CertificateClientAssertionProvider FromSubject(string clientId, ClientCertificateSubjectCredential credential)
	{
		if (credential == null)
			throw new ArgumentNullException(nameof(credential));

		return FromWindowsStore(clientId, () =>
			WindowsCertificateStore.FindBySubject(credential.Subject)
				?? throw new ClientAssertionUnavailableException(
					$"No currently-valid certificate with subject {credential.Subject} and a private key was found in the LocalMachine or CurrentUser Personal certificate store."));
	}

	/// <summary>
	/// Both callers pass a find delegate that throws instead of returning null. Platform and
	/// cryptographic failures from the search become messages that tell the user what to change.
	/// </summary>
	static CertificateClientAssertionProvider FromWindowsStore(string clientId, Func<X509Certificate2?> find)
	{
		return new CertificateClientAssertionProvider(
			clientId,
			loadCertificates: () =>
			{
				X509Certificate2? leaf;
				try
				{
					leaf = find();
				}
				catch (PlatformNotSupportedException ex)
				{
					throw new ClientAssertionUnavailableException(
						"Client certificates are only located in the certificate store on Windows; use a certificate file instead.", ex);
				}
				catch (System.Security.Cryptography.CryptographicException ex)
				{
					throw new ClientAssertionUnavailableException("Seq could not search the Windows certificate store.", ex);
				}

				try
				{
					// If adding intermediates fails, the leaf is disposed before the exception is
					// rethrown, because no collection owns it yet.
					return WindowsCertificateStore.WithIntermediates(leaf!);
				}
				catch
				{
					leaf!.Dispose();
					throw;
				}
			});
	}

	public Task<string> GetClientAssertionAsync(string tokenEndpoint, CancellationToken cancellationToken)
	{
		// The finally block disposes every loaded certificate even when CreateAssertion throws;
		// the work is synchronous, so the result is wrapped in a completed task.
		var certificates = _loadCertificates();
		try
		{
			return Task.FromResult(CreateAssertion(certificates, _clientId, tokenEndpoint));
		}
		finally
		{
			foreach (var certificate in certificates)
				certificate.Dispose();
		}
	}

	internal static string CreateAssertion(X509Certificate2Collection certificates, string clientId, string audience)
	{
		if (certificates.Count == 0)
			throw new ClientAssertionUnavailableException("The client certificate bundle contains no certificates.");

		// Takes the first certificate that has a private key; if none has one, it falls back to
		// the first certificate, which then fails the check below. For a bundle ordered
		// [intermediate, leaf with key], the leaf is chosen.
		var leaf = certificates.FirstOrDefault(c => c.HasPrivateKey) ?? certificates[0];
		if (!leaf.HasPrivateKey)
			throw new ClientAssertionUnavailableException($"The client certificate {leaf.Thumbprint} has no private key available to the Seq process.");

		using (var key = leaf.GetRSAPrivateKey())
		{
			if (key == null)
				throw new ClientAssertionUnavailableException($"The client certificate {leaf.Thumbprint} does not have an RSA private key; Entra ID requires an RSA certificate.");

			// The header's `x5c` names the key used to sign, followed by its issuing chain.
			var x5c = new List<string>
			{
				Convert.ToBase64String(leaf.RawData)
			};
			// The leaf is skipped by reference and self-issued certificates are dropped. A bundle
			// of leaf, intermediate and root therefore yields an x5c of leaf then intermediate,
			// and the log reports a chain length of 1.
			x5c.AddRange(certificates
				.Where(c => !ReferenceEquals(c, leaf) && !WindowsCertificateStore.IsSelfIssued(c))
				.Select(c => Convert.ToBase64String(c.RawData)));

			Serilog.Log.Debug(
				"Signing a client assertion for {ClientId} with certificate {Thumbprint} (expires {NotAfter}) and {ChainLength} chain certificate(s)",
				clientId, leaf.Thumbprint, leaf.NotAfter, x5c.Count - 1);

			var now = DateTime.UtcNow;
			// The subject and the issuer are both the client id, and jti is a new GUID in 32-digit
			// form, so no two assertions share an id.
			var claims = new Dictionary<string, object>
			{
				["sub"] = clientId,
				["jti"] = Guid.NewGuid().ToString("n"),
			};

			// NotBefore is set one minute before issue, so a receiver whose clock runs slightly
			// behind still accepts the token.
			var descriptor = new SecurityTokenDescriptor
			{
				Issuer = clientId,
				Audience = audience,
				IssuedAt = now,
				NotBefore = now.AddMinutes(-1),
				Expires = now.Add(AssertionLifetime),
				Claims = claims,
				AdditionalHeaderClaims = new Dictionary<string, object>
				{
					["x5c"] = x5c.ToArray(),
				},
				SigningCredentials = new X509SigningCredentials(leaf, SecurityAlgorithms.RsaSha256)
			};

			// Default times are turned off so the handler keeps the issued, not-before and expiry
			// times set in the descriptor.
			var handler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };
			return handler.CreateToken(descriptor);
		}
	}
}
