/*
 * Defines the backup audit category and its operation names as constants. Descriptions and
 * sequence tags are attached as attributes: Download is tagged Begin, and CreateImmediate is
 * tagged Record.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Seq.Features.Audit;

namespace Seq.Features.Audit.Events;

[AuditEventCategory(Category)]
class AuditedBackupOperation
{
    [SuppressMessage("ReSharper", "MemberHidesStaticFromOuterClass", Justification = "Category in nested class has wider scope than the field it is used for.")]
    [Description("Events relating to Seq metadata backups.")]
    public const string Category = "Backup";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A request to download an existing system backup.")]
    public const string Download = "Download";

    [AuditSequence(AuditEventSequence.Record)]
    [Description("A request to create and download a new system backup.")]
    public const string CreateImmediate = "CreateImmediate";
}
