/*
 * Finds a certificate for a listening endpoint or a file-name prefix by probing a configured
 * directory for .pfx and .pem files. Both public lookups turn their input into an ordered list of
 * candidate base names and pass each to TryLoadByBaseFilename, returning the first bundle it
 * builds. For each base name a .pfx is preferred and opened with the configured default password.
 * Otherwise a .pem is used, paired with a matching "-key.pem" file when one exists. A missing
 * directory makes both lookups return false rather than throw.
 */
using Seq.Config;
using Seq.Engine.Certificates;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Seq.Features.Certificates;

class FilesystemCertificateStore : IFilesystemCertificateStore
{
    const string PemKeySuffix = "-key.pem";

    readonly string _certificatesPath;
    readonly string? _defaultPassword;

    public FilesystemCertificateStore(SeqCertificatesConfig config, string defaultCertificatesPath)
    {
        // A null configured path falls back to the supplied default directory.
        _certificatesPath = config.CertificatesPath ?? defaultCertificatesPath;
        _defaultPassword = config.DefaultPassword;
    }

    public bool TryGetCertificateBundleByEndpoint(Uri listenUri, [NotNullWhen(true)] out CertificateBundle? certificateBundle)
    {
        if (!Directory.Exists(_certificatesPath))
        {
            certificateBundle = null;
            return false;
        }

        var host = listenUri.Host;
        var port = listenUri.Port;

        // Most specific first: for host "example" and port 8443 the candidates are "example-8443",
        // "8443" and "example", tried in that order.
        string[] options =
        {
            $"{host}-{port}", // host- and port-specific
            $"{port}", // port-specific
            $"{host}", // host-specific
        };

        foreach (var option in options)
        {
            if (TryLoadByBaseFilename(option, out certificateBundle))
                return true;
        }

        certificateBundle = null;
        return false;
    }

    public bool TryGetCertificateBundleByPrefix(string fileNamePrefix, [NotNullWhen(true)] out CertificateBundle? certificateBundle)
    {
        if (fileNamePrefix == null) throw new ArgumentNullException(nameof(fileNamePrefix));
        // Path.GetFileName returns the input unchanged only when it holds no directory separators,
        // so a prefix that would reach outside the certificates directory is rejected.
        if (string.IsNullOrWhiteSpace(fileNamePrefix) || Path.GetFileName(fileNamePrefix) != fileNamePrefix)
            throw new ArgumentException("The prefix must be a non-empty file name fragment.", nameof(fileNamePrefix));

        if (!Directory.Exists(_certificatesPath))
        {
            certificateBundle = null;
            return false;
        }

        // Matching is case-insensitive. Extensions are stripped and exact duplicates removed, and
        // Distinct here is case-sensitive. The names are then sorted and reversed so the greatest
        // name is tried first. For example, prefix "api" with api-a.pem, api-b.pfx and
        // api-b-key.pem yields api-b-key, api-b, api-a; api-b-key is refused as a key file, so
        // api-b.pfx wins.
        var options = Directory.EnumerateFiles(_certificatesPath)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(name => name.StartsWith(fileNamePrefix, StringComparison.OrdinalIgnoreCase) &&
                          (name.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) ||
                           name.EndsWith(".pem", StringComparison.OrdinalIgnoreCase)))
            .Select(name => Path.GetFileNameWithoutExtension(name))
            .Distinct()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal)
            .Reverse();

        foreach (var option in options)
        {
            if (TryLoadByBaseFilename(option, out certificateBundle))
                return true;
        }

        certificateBundle = null;
        return false;
    }

    bool TryLoadByBaseFilename(string baseFilename, [NotNullWhen(true)] out CertificateBundle? certificateBundle)
    {
        var pfxFile = Path.Combine(_certificatesPath, baseFilename + ".pfx");
        if (File.Exists(pfxFile))
        {
            certificateBundle = new CertificateBundle(pfxFile, _defaultPassword);
            return true;
        }

        var pemFile = Path.Combine(_certificatesPath, baseFilename + ".pem");
        // A base name ending in "-key" names a private-key file, not a certificate, so it is
        // refused. This check comes after the .pfx probe, so it only affects PEM loading.
        if (pemFile.EndsWith(PemKeySuffix, StringComparison.OrdinalIgnoreCase))
        {
            certificateBundle = null;
            return false;
        }
        
        if (File.Exists(pemFile))
        {
            // PEM may or may not include a private key, try the file with that naming convention.
            var pemKeyFile = Path.Combine(_certificatesPath, baseFilename + PemKeySuffix);
            if (File.Exists(pemKeyFile))
            {
                certificateBundle = new PemCertificateBundle(pemFile, pemKeyFile);
                return true;
            }

            // Otherwise, use the lone PEM containing a maybe-combined cert.
            certificateBundle = new PemCertificateBundle(pemFile, null);
            return true;
        }

        certificateBundle = null;
        return false;
    }
}
