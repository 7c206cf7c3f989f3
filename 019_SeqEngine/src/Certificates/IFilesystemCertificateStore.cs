using System;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Engine.Certificates;

/// <summary>
/// Finds certificate bundles on disk by exact listen endpoint or by file-name prefix. The out
/// bundle is non-null only when true is returned.
/// </summary>
public interface IFilesystemCertificateStore
{
    /// <summary>
    /// Looks for a bundle related to the exact address passed.
    ///
    /// Assumes path components have been normalized beforehand.
    /// </summary>
    /// <param name="listenUri">The <see cref="Uri"/> to search for.</param>
    bool TryGetCertificateBundleByEndpoint(
        Uri listenUri,
        [NotNullWhen(true)] out CertificateBundle certificateBundle);

    /// <summary>
    /// Looks for a bundle related to the supplied prefix.
    /// </summary>
    bool TryGetCertificateBundleByPrefix(
        string fileNamePrefix,
        [NotNullWhen(true)] out CertificateBundle certificateBundle);
}
