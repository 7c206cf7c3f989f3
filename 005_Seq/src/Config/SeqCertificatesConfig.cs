/*
 * Holds certificate settings: an optional folder to search for certificate files and a default
 * password for decrypting .pfx bundles.
 */
using System.ComponentModel;

namespace Seq.Config
{
    public class SeqCertificatesConfig
    {
        [Description("Optionally, a folder to search for certificate files; if not specified, `Certificates/` under the" +
                     "storage root will be used.")]
        public string? CertificatesPath { get; set; }

        [Description("The default password used when decrypting encoded certificate bundles (`.pfx` files).")]
        public string? DefaultPassword { get; set; }
    }
}
