namespace Seq.Features.Users.OpenIdConnect.Credentials;

/// <summary>
/// Client credentials that use a certificate exported to a file in the Seq server's certificates
/// folder, with <see cref="FileNamePrefix"/> as the prefix of its file name, for example
/// <c>seq.example.com.pfx</c>.
/// </summary>
sealed class ClientCertificateFileCredential : OpenIdConnectCredential
{
	public ClientCertificateFileCredential(string fileNamePrefix)
	{
		// An empty prefix is accepted and matches whatever bundle the certificate store finds
		// first.
		FileNamePrefix = fileNamePrefix ?? throw new ArgumentNullException(nameof(fileNamePrefix));
	}

	public string FileNamePrefix { get; }
}
