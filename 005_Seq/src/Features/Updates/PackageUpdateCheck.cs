/*
 * Scheduled server task that runs the hosted-app package update check and blocks until the check
 * finishes or the task's token is cancelled.
 */
using System.Threading;
using Seq.Tasks;

namespace Seq.Features.Updates;

[ServerTask("App update availability check", 3600 * 1000 * 21, true, false)]
class PackageUpdateCheck : IServerTask
{
    readonly PackageUpdateChecker _checker;

    public PackageUpdateCheck(PackageUpdateChecker checker)
    {
        _checker = checker;
    }

    public void Execute(CancellationToken cancel)
    {
        // The token only ends this wait. CheckNow takes no token, so a cancelled wait leaves the
        // check itself running, and Wait then throws OperationCanceledException.
        _checker.CheckNow().Wait(cancel);
    }
}
