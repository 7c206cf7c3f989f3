/*
 * Scheduled server task that, on each run, writes environment information and uptime to the log
 * and then blocks on the Seq version check. The task's token ends both the wait and the check.
 */
using System.Threading;
using Seq.Diagnostics;
using Seq.Diagnostics.Logging;
using Seq.Tasks;

namespace Seq.Features.Updates;

[ServerTask("Seq update availability check", 3600 * 1000 * 23, false, false)]
class UpdateCheckTask : IServerTask
{
    readonly UpdateChecker _checker;
    readonly UptimeTracker _uptimeTracker;

    public UpdateCheckTask(UptimeTracker uptimeTracker, UpdateChecker checker)
    {
        _checker = checker;
        _uptimeTracker = uptimeTracker;
    }

    public void Execute(CancellationToken cancel)
    {
        // These two writes come first, so they happen on every run, including runs where the
        // update check is disabled or fails.
        EnvironmentInformationWriter.WriteEnvironmentInformation();
        _uptimeTracker.WriteUptime();
        _checker.CheckNow(cancel).Wait(cancel);
    }
}
