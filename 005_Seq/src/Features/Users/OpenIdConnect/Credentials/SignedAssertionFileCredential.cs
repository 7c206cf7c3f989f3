namespace Seq.Features.Users.OpenIdConnect.Credentials;

/// <summary>
/// Client credentials that use a signed JSON Web Token in a file, which Seq reads on each use.
/// </summary>
/// <remarks>
/// This is how signed assertions from a workload identity federation are presented, where an
/// environment variable such as <c>AZURE_FEDERATED_TOKEN_FILE</c> names the file.
/// </remarks>
sealed class SignedAssertionFileCredential : OpenIdConnectCredential
{
	public SignedAssertionFileCredential(string filePath)
	{
		if (String.IsNullOrWhiteSpace(filePath))
			throw new ArgumentException("A file path is required.", nameof(filePath));

		// Trimmed so surrounding whitespace from environment variables does not break the path.
		FilePath = filePath.Trim();
	}

	/// <summary>
	/// The path to the file that holds the signed JSON Web Token.
	/// </summary>
	public string FilePath { get; }
}
