/*
 * Declares the audited operations of the Backup category. Each constant names an operation, and
 * its AuditSequence marks whether it runs as a Begin and ending pair (Download) or a single Record
 * (CreateImmediate).
 */
using System.ComponentModel;

namespace Seq.Server.Features.Audit.Events;

[AuditEventCategory(Category)]
// ReSharper disable once UnusedType.Global
class AuditedBackupOperation
{
    [Description("Events relating to Seq metadata backups.")]
    public const string Category = "Backup";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A request to download an existing system backup.")]
    public const string Download = nameof(Download);

    [AuditSequence(AuditEventSequence.Record)]
    [Description("A request to create and download a new system backup.")]
    public const string CreateImmediate = nameof(CreateImmediate);
}
