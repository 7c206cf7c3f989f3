/*
 * Holds audit settings: a remote audit server address with its API key, and a local folder for
 * audit files.
 */
using System.ComponentModel;

namespace Seq.Config
{
    class SeqAuditConfig
    {
        [Description("The address of a second Seq instance to receive audit logs. The URL should use the `https` scheme.")]
        public string? AuditServerUrl { get; set; }

        [Description("API key for the audit server. Should be supplied if `AuditServerUrl` is configured.")]
        public string? AuditServerApiKey { get; set; }

        [Description("The fully-qualified local path where Seq should write audit files. Filenames have the form `seq-audit-YYYYMMDD-SESSION.ndjson`, where `YYYYMMDD` is the file creation year, month, and day (UTC), and `SESSION` is the unique audit session identifier.")]
        public string? AuditPath { get; set; }

        public bool WillEnableAuditing()
        {
            // Auditing is on when the server URL or the local path has non-whitespace content; the
            // API key alone does not turn it on.
            return !string.IsNullOrWhiteSpace(AuditServerUrl) || !string.IsNullOrWhiteSpace(AuditPath);
        }
    }
}
