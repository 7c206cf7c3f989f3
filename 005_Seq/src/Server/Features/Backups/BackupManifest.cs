/*
 * Records when a backup was taken and the server version, which must be non-null, plus an optional
 * runtime identifier and migration state.
 */
using System;
using Seq.Metastore.Migration;

namespace Seq.Server.Features.Backups;

class BackupManifest(DateTime backupAtUtc, Version seqVersion)
{
    public DateTime BackupAtUtc { get; set; } = backupAtUtc;
    public Version SeqVersion { get; set; } = seqVersion ?? throw new ArgumentNullException(nameof(seqVersion));

    public string? SeqRid { get; set; }

    public MigrationState? MigrationState { get; set; }
}
