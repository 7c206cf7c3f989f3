/*
 * A server task named Backup Check, not long-running, that runs by handing the caller's
 * cancellation token to the scheduled backup's schedule check.
 */
using Seq.Tasks;

namespace Seq.Features.Backups;

[ServerTask("Backup Check", 5*60*1000, isLongRunning: false)]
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
