using System;
using System.Diagnostics.CodeAnalysis;

namespace Flare.Certificates
{
    /// <summary>
    /// Finds the certificate bundle on disk for a listen endpoint.
    /// </summary>
    public interface IFilesystemCertificateStore
    {
        bool TryGetCertificateBundle(Uri listenUri, [NotNullWhen(true)] out CertificateBundle? certificateBundle);
    }
}
