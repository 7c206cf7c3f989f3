using Microsoft.IdentityModel.JsonWebTokens;
using Seq.Features.Users.OpenIdConnect.Credentials;

namespace Seq.Features.Users.OpenIdConnect.ClientAssertions;

/// <summary>
/// Uses a signed JSON Web Token that has already been issued for the client, read from a file.
/// </summary>
sealed class FileClientAssertionProvider(SignedAssertionFileCredential credential) : IClientAssertionProvider
{
	readonly string _filePath = credential?.FilePath ?? throw new ArgumentNullException(nameof(credential));

	public async Task<string> GetClientAssertionAsync(string tokenEndpoint, CancellationToken cancellationToken)
	{
		// Read each time, since the token is issued on a managed identity's behalf by another
		// process and may be rotated.
		string assertion;
		try
		{
			// Trimmed because token files often end with a newline, which would break JWT parsing.
			assertion = (await File.ReadAllTextAsync(_filePath, cancellationToken)).Trim();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
		{
			throw new ClientAssertionUnavailableException(
				$"Seq could not read the signed assertion file {DescribeFile()}. Check that the file exists and is readable by the Seq process.", ex);
		}

		if (assertion.Length == 0)
			throw new ClientAssertionUnavailableException($"The signed assertion file {DescribeFile()} is empty.");
		// Checks only the JWT shape; signature and expiry are left to the identity provider.
		if (!new JsonWebTokenHandler().CanReadToken(assertion))
			throw new ClientAssertionUnavailableException($"The signed assertion file {DescribeFile()} does not contain a JWT.");

		return assertion;
	}

	/// <summary>
	/// Only the file name is shown, keeping full paths out of error messages.
	/// </summary>
	string DescribeFile() => $"{Path.GetFileName(_filePath)} (from `AZURE_FEDERATED_TOKEN_FILE`)";
}
