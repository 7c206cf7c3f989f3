using Seq.Features.Certificates;

namespace Seq.Features.Users.OpenIdConnect.Credentials;

/// <summary>
/// Client credentials that identify a certificate by the subject it was issued to — its common name,
/// or its full distinguished name — in the LocalMachine or CurrentUser Personal certificate store.
/// </summary>
sealed class ClientCertificateSubjectCredential : OpenIdConnectCredential
{
	public const string InvalidSubjectMessage = "The certificate subject must be a common name, such as `seq.example.com`, or a distinguished name, such as `CN=seq.example.com, O=Example`.";

	public ClientCertificateSubjectCredential(string subject)
	{
		if (string.IsNullOrWhiteSpace(subject))
			throw new ArgumentException("A subject is required.", nameof(subject));

		// Trimmed before validation, so surrounding spaces never cause a mismatch.
		Subject = subject.Trim();
		// Rejected at construction so a malformed subject fails at configuration time, not at
		// sign-in.
		if (!WindowsCertificateStore.IsWellFormedSubject(Subject))
			throw new ArgumentException(InvalidSubjectMessage, nameof(subject));
	}

	/// <summary>
	/// The certificate's subject: a common name, such as `seq.example.com`, or a full distinguished
	/// name, such as `CN=seq.example.com, O=Example`.
	/// </summary>
	public string Subject { get; }
}
