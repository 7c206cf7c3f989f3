/*
 * Holds a backup's UTC time, version, optional SeqRid and migration state. Only the version is
 * null-checked.
 */
using Seq.Metastore.Migration;

namespace Seq.Features.Backups;

class BackupManifest(DateTime backupAtUtc, System.Version seqVersion)
{
    public DateTime BackupAtUtc { get; set; } = backupAtUtc;

    public System.Version SeqVersion { get; set; } = seqVersion ?? throw new ArgumentNullException(nameof(seqVersion));

    public string? SeqRid { get; set; }

    public MigrationState MigrationState { get; set; }
}
