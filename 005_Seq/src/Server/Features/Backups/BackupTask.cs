/*
 * Runs as the Backup Check server task and, on each execution, passes its cancellation token to
 * ScheduledBackup, which decides whether a backup is due.
 */
using System;
using System.Threading;
using Seq.Server.Tasks;
#nullable enable


namespace Seq.Server.Features.Backups
{
    [ServerTask("Backup Check", 300000, true, false)]
    class BackupTask : IServerTask
    {
        readonly ScheduledBackup _backup;

        public BackupTask(ScheduledBackup backup)
        {
            _backup = backup ?? throw new ArgumentNullException(nameof(backup));
        }

        public void Execute(CancellationToken cancel)
        {
            _backup.CheckSchedule(cancel);
        }
    }
}
