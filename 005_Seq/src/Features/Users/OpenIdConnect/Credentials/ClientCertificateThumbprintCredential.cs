using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Seq.Features.Users.OpenIdConnect.Credentials;

/// <summary>
/// Client credentials that identify a certificate by its SHA-1 thumbprint, in the LocalMachine or
/// CurrentUser Personal certificate store.
/// </summary>
sealed class ClientCertificateThumbprintCredential : OpenIdConnectCredential
{
	const int ThumbprintLength = 40;

	public const string InvalidThumbprintMessage = "The certificate thumbprint must be the certificate's 40-digit hexadecimal SHA-1 thumbprint.";

	public ClientCertificateThumbprintCredential(string thumbprint)
	{
		// Null input and malformed thumbprints both produce the same ArgumentException.
		Thumbprint = NormalizeThumbprint(thumbprint)
			?? throw new ArgumentException(InvalidThumbprintMessage, nameof(thumbprint));
	}

	/// <summary>
	/// The certificate's SHA-1 thumbprint, normalized to upper-case hexadecimal.
	/// </summary>
	public string Thumbprint { get; }

	/// <summary>
	/// Accepts pasted forms; e.g. "ab:cd…" with spaces or dashes yields upper-case "ABCD…"; any
	/// other character, or a count other than 40 hex digits, returns null.
	/// </summary>
	public static string? NormalizeThumbprint(string? thumbprint)
	{
		if (thumbprint == null)
			return null;

		var normalized = new StringBuilder(ThumbprintLength);
		foreach (var ch in thumbprint)
		{
			if (Char.IsAsciiHexDigit(ch))
			{
				normalized.Append(Char.ToUpperInvariant(ch));
			}
			else if (!IsSeparator(ch))
			{
				return null;
			}
		}

		return normalized.Length == ThumbprintLength
			? normalized.ToString()
			: null;
	}

	static bool IsSeparator(char ch)
	{
		return Char.IsWhiteSpace(ch)
			|| ch is '-' or ':'
			|| Char.GetUnicodeCategory(ch) == UnicodeCategory.Format;
	}
}
