using System.Security.Cryptography.X509Certificates;

namespace Seq.Engine.Certificates;

/// <summary>
/// A pairing of a path and passphrase addressing a PKCS12 certificate store.
/// </summary>
public class CertificateBundle
{
    /// <summary>
    /// Gets the address (file name or path) of the certificate bundle.
    /// </summary>
    public string Filename { get; }

    /// <summary>
    /// Gets the passphrase for the certificate bundle.
    /// </summary>
    public string Password { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateBundle"/> class.
    /// </summary>
    /// <param name="filename">The address (file name or path) of the certificate bundle.</param>
    /// <param name="password">The passphrase for the certificate bundle.</param>
    public CertificateBundle(string filename, string password)
    {
        // Nothing is checked or read here. The file is opened on each GetCertificate or
        // GetCertificateChain call, so a bad path or passphrase fails only then.
        // PemCertificateBundle passes a null password, so Password can be null.
        Filename = filename;
        Password = password;
    }

    /// <summary>
    /// Returns a first-order certificate from existing storage using the constituent information.
    /// </summary>
    public virtual X509Certificate2 GetCertificate() =>
        X509CertificateLoader.LoadPkcs12FromFile(Filename, Password);

    /// <summary>
    /// Returns what we assume to be a certificate chain of multiple first-order certificates using
    /// the constituent information.
    /// </summary>
    public virtual X509Certificate2Collection GetCertificateChain() =>
        X509CertificateLoader.LoadPkcs12CollectionFromFile(Filename, Password);
}
