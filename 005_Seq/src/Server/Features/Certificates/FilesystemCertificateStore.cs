/*
 * Looks up the certificate to serve on a listen URI in a certificates directory, which is the
 * configured one or the default. PFX files are tried before PEM files. Within each format the
 * order is host and port, then port only, then host only, and the first file found wins. PFX
 * bundles carry the configured default password. PEM bundles add a matching "-key.pem" file when
 * one exists. For host localhost and port 443, the names tried are localhost-443.pfx, 443.pfx,
 * localhost.pfx, then localhost-443.pem, 443.pem and localhost.pem.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Seq.Config;
using Seq.Engine.Certificates;

namespace Seq.Server.Features.Certificates;

class FilesystemCertificateStore(SeqCertificatesConfig config, string defaultCertificatesPath) : IFilesystemCertificateStore
{
    readonly string _certificatesPath = config.CertificatesPath ?? defaultCertificatesPath;
    readonly string? _defaultPassword = config.DefaultPassword;

    public bool TryGetCertificateBundle(Uri listenUri, [MaybeNullWhen(false)] out CertificateBundle certificateBundle)
    {
        // Without the directory there is nothing to probe, so the lookup reports no bundle.
        if (!Directory.Exists(_certificatesPath))
        {
            certificateBundle = default;
            return false;
        }

        string? hostname = listenUri.Host;
        // Uri.Port gives the scheme's default port when the URI has none, so an https URI without
        // a port looks for files named with 443.
        int port = listenUri.Port;

        if (TryGetPfxCertificateBundle(out var pfxCert, hostname, port))
        {
            certificateBundle = pfxCert;
            return true;
        }

        if (TryGetPemCertificateBundle(out var pemCert, hostname, port))
        {
            certificateBundle = pemCert;
            return true;
        }

        certificateBundle = null;
        return false;
    }

    private bool TryGetPfxCertificateBundle(out CertificateBundle certificateBundle, string hostname, int port)
    {
        string[] pfxFilenamePatterns =
        [
            $"{hostname}-{port}.pfx",
            $"{port}.pfx",
            hostname + ".pfx",
        ];

        foreach (var pattern in pfxFilenamePatterns)
        {
            var path = Path.Combine(_certificatesPath, pattern);
            if (File.Exists(path))
            {
                certificateBundle = new CertificateBundle(path, _defaultPassword);
                return true;
            }
        }

        certificateBundle = null;
        return false;
    }

    private bool TryGetPemCertificateBundle(out CertificateBundle certificateBundle, string hostname, int port)
    {
        string[] pemFilenamePatterns =
        [
            $"{hostname}-{port}",
            $"{port}",
            hostname ?? "",
        ];

        foreach (var pattern in pemFilenamePatterns)
        {
            var certFile = Path.Combine(_certificatesPath, $"{pattern}.pem");
            var keyFile = Path.Combine(_certificatesPath, $"{pattern}-key.pem");

            // The certificate file decides the match. If its key file is absent, the bundle is
            // built from the certificate alone, even when a later pattern has both files.
            if (File.Exists(certFile))
            {
                if (File.Exists(keyFile))
                {
                    certificateBundle = new PemCertificateBundle(certFile, keyFile);
                    return true;
                }

                certificateBundle = new PemCertificateBundle(certFile);
                return true;
            }
        }

        certificateBundle = null;
        return false;
    }
}
